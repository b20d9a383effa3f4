using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Arquivo fiscal importado (SPED). Tabela docfiscal; chave DocId (GUID gerado na inclusão).
    /// </summary>
    public class DocFiscal
    {
        [Key]
        public string DocId { get; set; }
        public string DocIdnt { get; set; }
        public string DocType { get; set; }
        public string Filial { get; set; }
        public string Layout { get; set; }
        public string Target { get; set; }
        public string DocDate { get; set; }
        public string DocStat { get; set; }
        public string TErrors { get; set; }
        public string TWarnin { get; set; }
    }
}
