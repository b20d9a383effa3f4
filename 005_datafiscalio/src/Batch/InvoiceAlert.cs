using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Aviso já dado sobre uma fatura. Tabela invoicealert; chave InvId + AlertType.
    /// </summary>
    public class InvoiceAlert
    {
        [Key]
        public string InvId { get; set; }
        [Key]
        public string AlertType { get; set; }
        public string AlertDate { get; set; }
    }
}
