using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Arquivo (XML, PDF, SPED...) guardado no banco. Tabela docbinary; chave DocName.
    /// </summary>
    public class DocBinary
    {
        [Key]
        public string DocName { get; set; }
        public byte[] Content { get; set; }
    }
}
