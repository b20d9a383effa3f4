using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Documento com o estado da leitura do XML (validador). Tabela docdocitem; chave Chave.
    /// </summary>
    public class DocDocItem
    {
        [Key]
        public string Chave { get; set; }
        public string HasXml { get; set; }
        public string XmlError { get; set; }
        public string FisIoApi { get; set; }
    }
}
