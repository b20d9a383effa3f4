/*
 * Chooses which invoice alert banner, if any, to display, and records which invoices have already
 * been alerted. funcGetBannerToShowAsync walks a fixed list of checks and stops at the first
 * match. Each check builds a banner key, asks the shared banner timer whether the key may show,
 * then loads invoices issued or due in a day window and keeps only pending SIGN invoices. For some
 * keys it also drops invoices that already have an alert row under that key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsInvoiceAlertService
    {
        /// <summary>
        /// Both data objects are built from the constructor's configuration and serve every query
        /// and insert here.
        /// </summary>
        private clsDataInvoice _clsDataInvoice;
        private clsDataInvoiceAlert _clsDataInvoiceAlert;


        public clsInvoiceAlertService(Configuration pClsConfig)
        {

            _clsDataInvoice = new clsDataInvoice(pClsConfig);
            _clsDataInvoiceAlert = new clsDataInvoiceAlert(pClsConfig);

        }

        /// <summary>
        /// Checks run in priority order, and only the first hit sets FormName and ParameterList.
        /// The first three use the default one-day timer wait and pass the configuration on to the
        /// panel; the last four pass a wait of 0 and only the day window. If FormName is still
        /// pnlMissingInvoice afterwards, null is returned instead of a status.
        /// </summary>
        public async Task<clsTaskStatus> funcGetBannerToShowAsync(Configuration pclsConfig)
        {
            var varclsTaskStatus = new clsTaskStatus(true);
            varclsTaskStatus.Show = true;

            if (await funcIsToShowInvoiceBannerAsync("INVOICEALERTISSUED", 0, 0))
            {
                varclsTaskStatus.FormName = enPanelName.pnlInvoiceAlertIssued;
                varclsTaskStatus.ParameterList = new List<object> { 0, 0, pclsConfig};
            }
            else if (await funcIsToShowInvoiceBannerAsync("INVOICEALERTPENDING", 5, 5))
            {
                varclsTaskStatus.FormName = enPanelName.pnlInvoiceAlertDue;
                varclsTaskStatus.ParameterList = new List<object> { 5, 5, pclsConfig };
            }
            else if (await funcIsToShowInvoiceBannerAsync("INVOICEALERTPENDING", 10, 10))
            {
                varclsTaskStatus.FormName = enPanelName.pnlInvoiceAlertDue;
                varclsTaskStatus.ParameterList = new List<object> { 10, 10, pclsConfig };
            }

            else if (await funcIsToShowInvoiceBannerAsync("INVOICEALERTPENDING", 0, 0, 0))
            {
                varclsTaskStatus.FormName = enPanelName.pnlInvoiceAlertVencer;
                varclsTaskStatus.ParameterList = new List<object> { 0, 0 };
            }
            else if (await funcIsToShowInvoiceBannerAsync("INVOICEALERTOVERDUE", -1, -1, 0))
            {
                varclsTaskStatus.FormName = enPanelName.pnlInvoiceAlertVencidacom1Dia;
                varclsTaskStatus.ParameterList = new List<object> { -1, -1 };
            }
            else if (await funcIsToShowInvoiceBannerAsync("INVOICEALERTOVERDUE", -5, -5, 0))
            {
                varclsTaskStatus.FormName = enPanelName.pnlInvoiceAlertVencidacom1Dia;
                varclsTaskStatus.ParameterList = new List<object> { -5, -5 };
            }
            else if (await funcIsToShowInvoiceBannerAsync("INVOICEALERTOVERDUE", -10, -10, 0))
            {
                varclsTaskStatus.FormName = enPanelName.pnlInvoiceAlertVencidacom10dias;
                varclsTaskStatus.ParameterList = new List<object> { -10, -10 };
            }


            if (varclsTaskStatus.FormName == enPanelName.pnlMissingInvoice)
            {
                return null;
            }

            return varclsTaskStatus;

        }

        /// <summary>
        /// The key joins ident and both bounds with dashes, so INVOICEALERTOVERDUE with -5 and -5
        /// gives INVOICEALERTOVERDUE--5--5. A refusal from the timer ends the check early. With a
        /// wait above zero the key is blanked and no per-invoice filtering happens; with 0 it is
        /// kept and already-alerted invoices are excluded.
        /// </summary>
        private async Task<bool> funcIsToShowInvoiceBannerAsync(string pIdent, int pStartDays, int pEndDays, int pDaysToWait = 1)
        {
            
            var bannerID = $"{pIdent}-{pStartDays}-{pEndDays}";

            if (!await clsSrvGeral.funcIsToShowBannerTimerAsync(bannerID, pDaysToWait))
            {
                return false;
            }

            if (pDaysToWait > 0)
            {
                bannerID = string.Empty;
            }


            var invoiceList = await funcGetInvListBetweenDaysAsync(pIdent, pStartDays, pEndDays, bannerID);

            return invoiceList.Count > 0;

        }

        public async Task<List<Invoice>> funcGetInvListBetweenDaysAsync(string pIdent, int pStartDays,
                                                                  int pEndDays, string pBannerId)
        {
           
            var invoiceList = new List<Invoice>();

            // Idents containing INVOICEALERTISSUED query by issue date; every other ident queries
            // by due date.
            if (pIdent.Contains("INVOICEALERTISSUED", true))
            {
                invoiceList = await _clsDataInvoice.funcGetInvoicesIssuedBetweenDays(pStartDays, pEndDays);
            }
            else
            {
                invoiceList = await _clsDataInvoice.funcGetInvoicesDueBetweenDays(pStartDays, pEndDays);
            }
            // Only invoices whose type matches SIGN and whose status matches pending can trigger a
            // banner.
            invoiceList = invoiceList.Where(inv => inv.InvTyp.IsEqual("SIGN", true) && inv.InvStatus.IsEqual("pending", true)).ToList();
            var varInvoiceList = new List<Invoice>();

            // With a key, one lookup per invoice keeps only invoices with no alert stored for that
            // invoice id and key; with an empty key the filtered list is returned as it is.
            if (!pBannerId.IsEmpty())
            {
                foreach (var varItem in invoiceList)
                {
                    var alert = await _clsDataInvoiceAlert.funcGetItemByKeyAsync(varItem.InvId, pBannerId);
                    if (alert == null)
                        varInvoiceList.Add(varItem);
                }

            }
            else
            {
                varInvoiceList = invoiceList;
            }

            return varInvoiceList;

        }

        public async Task<InvoiceAlert> funcInsertAsync(Invoice pInvoiceItem, string pAlertType)
        {

            var alert = new InvoiceAlert
            {
                InvId = pInvoiceItem.InvId,
                AlertType = pAlertType
            };

            return await _clsDataInvoiceAlert.funcInsertAsync(alert);

        }

        /// <summary>
        /// Inserts alerts one after another through the single-item overload and returns true once
        /// the loop ends, even for an empty list.
        /// </summary>
        public async Task<bool> funcInsertAsync(List<Invoice> pInvoiceList, string pAlertType)
        {

            foreach (var item in pInvoiceList)
            {
                await funcInsertAsync(item, pAlertType);
            }

            return true;
        }
    }
}
