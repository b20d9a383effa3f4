using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Documento encontrado num arquivo fiscal. Tabela docfisclink; chave DocFisc + DocKey + DocPart.
    /// </summary>
    public class DocFiscLink
    {
        [Key]
        public string DocFisc { get; set; }
        [Key]
        public string DocKey { get; set; }
        [Key]
        public string DocPart { get; set; }
        public string Filial { get; set; }
        public string DocType { get; set; }
        public string DocDate { get; set; }
        public string DocStat { get; set; }
    }
}
