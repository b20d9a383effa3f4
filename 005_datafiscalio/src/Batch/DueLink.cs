using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Documento ligado a uma DU-E. Tabela duelink; chave Num + DocType + DocKey.
    /// </summary>
    public class DueLink
    {
        [Key]
        public string Num { get; set; }
        [Key]
        public string DocType { get; set; }
        [Key]
        public string DocKey { get; set; }
        public string DocLink { get; set; }
    }
}
