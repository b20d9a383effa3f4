using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Ligação entre dois documentos (DocKey referencia RefKey). Tabela doclink; chave DocKey + RefKey.
    /// </summary>
    public class DocLink
    {
        [Key]
        public string DocKey { get; set; }
        [Key]
        public string RefKey { get; set; }
        public string Channel { get; set; }
        public string Machine { get; set; }
    }
}
