using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Duplicata (parcela de cobrança) de um documento. Tabela docduplicate; chave Chave + nDup.
    /// </summary>
    public class DocDuplicate
    {
        [Key]
        public string Chave { get; set; }
        [Key]
        public string nDup { get; set; }
        public string dVenc { get; set; }
        public string vDup { get; set; }
    }
}
