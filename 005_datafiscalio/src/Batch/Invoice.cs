using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Fatura do cliente, cópia local da sincronização. Tabela invoice; chave InvId.
    /// </summary>
    public class Invoice
    {
        [Key]
        public string InvId { get; set; }
        public string Profile { get; set; }
        public string InvTyp { get; set; }
        public string InvStatus { get; set; }
        public string InvDate { get; set; }
        public string InvDueDate { get; set; }
        public string InvValue { get; set; }
    }
}
