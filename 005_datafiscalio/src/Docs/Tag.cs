using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Etiqueta de documentos. Tabela tag; chave Code.
    /// </summary>
    public class Tag
    {
        [Key]
        public string Code { get; set; }
        public string Nome { get; set; }
    }
}
