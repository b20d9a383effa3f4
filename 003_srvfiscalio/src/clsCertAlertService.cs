/*
 * Decides whether an expiring-certificate banner should be shown, lists certificates expiring
 * within a day range that have no alert record for that range's banner id, records alerts, and
 * opens the certificate purchase page. The banner id "CERTALERT-{start}-{end}" ties together the
 * timer check, the alert lookup and the list: funcGetCertListAsync drops any certificate that
 * already has an alert stored under that id.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    // SERVIÇO CERTIFICADO DIGITAL -------------------------------------------------------------------------
    public class clsCertAlertService
    {
        private clsDataCertificate _clsDataCertificate = new clsDataCertificate();
        private clsDataCertAlert _clsDataCertAlert = new clsDataCertAlert(null);

        // MÉTODOS PÚBLICOS -------------------------------------------------------------------------------
        public async Task<bool> funcIsToCertBannerAsync(int pStartDays, int pEndDays)
        {
            // For example, 0 and 30 give "CERTALERT-0-30".
            var varBannerID = string.Format("CERTALERT-{0}-{1}", pStartDays, pEndDays);

            bool varIsToAlert = await clsSrvGeral.funcIsToShowBannerTimerAsync(varBannerID, 1);
            if (!varIsToAlert)
                return false;

            await _clsDataCertificate.funcGetListToExpiredAsync(pStartDays, pEndDays);
            var varNewListCert = await funcGetCertListAsync(pStartDays, pEndDays);

            // True only when the timer allows the banner and at least one expiring certificate
            // still lacks an alert for this banner id.
            return (varNewListCert.Count > 0 ? true : false);
        }

        public async Task<List<Certificate>> funcGetCertListAsync(int pStartDays, int pEndDays)
        {
            var varBannerID = $"CERTALERT-{pStartDays}-{pEndDays}";
            var varNewListCert = new List<Certificate>();

            var varlistCert = await _clsDataCertificate.funcGetListToExpiredAsync(pStartDays, pEndDays);

            // Returns an empty list, never null, when nothing is expiring.
            if (varlistCert.Count <= 0)
                return varNewListCert;

            foreach (var varItem in varlistCert)
            {
                // One lookup per certificate, keyed by serial and banner id; a certificate with
                // any matching record is left out.
                var varListCertAlert = await _clsDataCertAlert.funcGetItemByKeyAsync(varItem.CrtSerial, varBannerID);

                if (varListCertAlert == null)
                    varNewListCert.Add(varItem);
            }

            return varNewListCert;
        }

        public async Task<CertAlert> funcInsertAsync(Certificate pCertItem, string pAlertType)
        {
            var varCertAlertItem = new CertAlert
            {
                CrtSerial = pCertItem.CrtSerial,
                AlertType = pAlertType
            };

            // Stores the certificate serial with pAlertType as the alert type.
            return await _clsDataCertAlert.funcInsertAsync(varCertAlertItem);
        }

        /// <summary>
        /// Inserts one at a time in list order and always returns true; an empty list inserts
        /// nothing.
        /// </summary>
        public async Task<bool> funcInsertAsync(List<Certificate> pCertList, string pAlertType)
        {
            foreach (var varCertItem in pCertList)
                await funcInsertAsync(varCertItem, pAlertType);

            return true;
        }

        /// <summary>
        /// Opens the purchase page for the given form name and this installation's id through
        /// Process.Start, using a different base address when a debugger is attached; a failure to
        /// start is swallowed.
        /// </summary>
        public async Task funcSendToBuyCertPageAsync(string pForm)
        {
            var varclsDataConfig = new clsDataConfig();
            Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();

            System.Diagnostics.Process varProcess = new System.Diagnostics.Process();
            string varUrl = $"https://app.product-shop.example/product/buycert?form={pForm}&id={varclsConfig.InstallId}";

            if (System.Diagnostics.Debugger.IsAttached)
                varUrl = $"http://localhost:51007/product/buycert?form={pForm}&id={varclsConfig.InstallId}";

            varProcess.StartInfo.FileName = varUrl;

            try { varProcess.Start(); } catch { }
        }
    }
}
