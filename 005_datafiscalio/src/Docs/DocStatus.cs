using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Situação pendente de um documento de uma filial (rejeição, conferência...). Tabela docstatus; chave Filial + Chave + Status.
    /// </summary>
    public class DocStatus
    {
        [Key]
        public string Filial { get; set; }
        [Key]
        public string Chave { get; set; }
        [Key]
        public string Status { get; set; }
        public string Reason { get; set; }
    }
}
