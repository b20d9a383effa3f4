/*
 * Names of status and alert panels. Their members have no explicit values, so each number follows
 * declaration order, and inserting or moving a member changes the numbers of every member after
 * it.
 */
namespace util.fiscal.io
{
    public enum enPanelName
    {
        /// <summary>
        /// Being first, this member is 0 and is also what default(enPanelName) gives.
        /// </summary>
        PanelUserStatus,
        PanelXmlValidator,
        PanelFiscalServer,
        PanelMoreReports,
        PanelBatchStatus,
        PanelStorageAlmostFull,
        PanelStorageFull,
        PanelInvoicePending,
        PanelInvoiceOverdue,
        PanelInvoiceIssued,
        PanelInvoicePendingToday,
        PanelInvoiceOverdueBlock,
        /// <summary>
        /// Undefined is 12, not 0, so an uninitialised value reads as PanelUserStatus rather than
        /// Undefined.
        /// </summary>
        Undefined,
        PanelCertAlert,
        PanelSqlLite,
        pnlInvoiceAlertIssued,
        pnlInvoiceAlertDue,
        pnlInvoiceAlertVencer,
        pnlInvoiceAlertVencidacom1Dia,
        pnlInvoiceAlertVencidacom10dias,
        pnlMissingInvoice
    }
}
