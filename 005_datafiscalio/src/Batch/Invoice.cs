/*
 * Holds one customer invoice row as string properties keyed on InvId alone. Amounts, times and
 * flags are text, so parsing and any checks fall to the code that reads the row.
 */
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Fatura do cliente, cópia local da sincronização (datas "yyyy-MM-dd"). Tabela invoice; chave InvId.
    /// </summary>
    public class Invoice
    {
        /// <summary>
        /// InvId is the only key here, while InvoiceAlert pairs the same InvId with AlertType so
        /// that one invoice can have several alert rows.
        /// </summary>
        [Key]
        public string InvId { get; set; }
        public string Profile { get; set; }
        public string InvTyp { get; set; }
        public string InvKey { get; set; }
        public string InvIugu { get; set; }
        public string InvDesc { get; set; }
        /// <summary>
        /// The amount is a string, so totals need parsing, and an empty or malformed value has to
        /// be handled by the caller.
        /// </summary>
        public string InvAmount { get; set; }
        public string InvDFeValue { get; set; }
        public string InvDueDate { get; set; }
        public string InvStatus { get; set; }
        public string InvSource { get; set; }
        public string InvDate { get; set; }
        public string InvTime { get; set; }
        public string InvUrlSlip { get; set; }
        public string InvPayDate { get; set; }
        public string InvPayTime { get; set; }
        public string InvDFeKey { get; set; }
        public string InvDFeNum { get; set; }
        public string InvDFeUrl { get; set; }
        public string InvDFeXml { get; set; }
        /// <summary>
        /// This name and the three invDateCancel-style names begin in lowercase, unlike the rest;
        /// any case-sensitive mapping must use exactly this spelling.
        /// </summary>
        public string invDFeDate { get; set; }
        public string InvDFeWhen { get; set; }
        public string InvDFeNotes { get; set; }
        public string InvPostPaid { get; set; }
        public string invMailCancel { get; set; }
        public string invDateCancel { get; set; }
        public string invTimeCancel { get; set; }
        public string InvSendToCrm { get; set; }
        public string InvSendToCrmDate { get; set; }
        public string InvSendToCrmStatus { get; set; }
        public string InvNiboInvoice { get; set; }
        public string InvNiboActive { get; set; }
        public string InvNiboNFSeTrigger { get; set; }
        public string InvNiboNFSeProfile { get; set; }
    }
}
