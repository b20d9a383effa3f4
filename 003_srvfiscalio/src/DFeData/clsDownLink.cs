/*
 * Fetches, for one branch, a fiscal document's XML and its event list from the document's download
 * link, using the branch's digital certificate. The certificate is loaded on first need and cached
 * in a field that both certificate checks and the download method share, so later calls reuse it.
 * funcGetXmlEvtDataAsync screens a list item by batch membership, status, model and data already
 * held. It then fetches the link and keeps the response when it holds a processed document,
 * rewrites the link to a full-query page and parses that page's events into the result. Failures
 * come back as messages in clsReturn rather than as thrown exceptions.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.DFeData
{
    public class clsDownLink
    {
        private FilialView _clsFilial = null;
        /// <summary>
        /// Cached certificate; it stays null after a failed load, so the next check tries loading
        /// again.
        /// </summary>
        private X509Certificate2 _clsCertificate = null;
        private clsDataCertificate _clsDataCert = new clsDataCertificate();
        private clsDataParameter _clsDataParam = new clsDataParameter();

        public clsDownLink(FilialView pclsFilial)
        {
            _clsFilial = pclsFilial;
        }

        /// <summary>
        /// Returns true at once when a certificate is cached; otherwise loads it through
        /// clsSrvGeral and caches any non-null result.
        /// </summary>
        public async Task<bool> funcHasCertAsync()
        {
            bool varHasCert = true;

            if (_clsCertificate != null)
            { return varHasCert; }

            _clsCertificate = await clsSrvGeral.funcGetCertificateAsync(_clsFilial, true, true);

            if (_clsCertificate == null)
            {
                varHasCert = false;
            }

            return varHasCert;
        }

        /// <summary>
        /// Stricter than funcHasCertAsync: it also needs a record keyed by the certificate's serial
        /// number in the certificate data store, and returns false when either one is missing.
        /// </summary>
        public async Task<bool> funcHasCertOnBase()
        {
            if (_clsCertificate == null)
            {
                _clsCertificate = await clsSrvGeral.funcGetCertificateAsync(_clsFilial, true, true);
            }

            if (_clsCertificate == null)
            { return false; }

            if ((await _clsDataCert.funcGetItemByKeyAsync(_clsCertificate.SerialNumber)) == null)
            { return false; }

            return true;
        }

        public async Task<clsReturn> funcGetXmlEvtDataAsync(BatchHead pclsBatch, SrvDFeListItemGetModel pclsObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeParse varclsDFeParse = new clsDFeParse();
            clsDataBatchItem varclsData = new clsDataBatchItem();

            try
            {
                // The item must belong to this batch; otherwise the result is empty and carries no
                // message.
                BatchItem varclsItem = await varclsData.funcGetItemByKeyAsync(pclsBatch.BthId, pclsObject.DocKey);

                if (varclsItem == null)
                { return varclsReturnFunc; }

                pclsObject.Status = clsFunction.funcGetValue(pclsObject.Status, "");

                // Only statuses starting with FIN go on; every early return here gives an empty
                // result without a message.
                if (!pclsObject.Status.StartsWith("FIN"))
                { return varclsReturnFunc; }

                string varDocModel = clsFunction.funcGetDFeModel(pclsObject.DocKey);

                if (clsFunction.funcIsNFCe(varDocModel))
                { return varclsReturnFunc; }

                if (clsFunction.IsEmpty(pclsObject.XmlLink))
                { return varclsReturnFunc; }

                // Event-only batches skip items that already have XmlWJur, XmlNotV or PubQuery
                // data; other batches skip items with XmlWJur or XmlNotV data only when the batch
                // item's BtiHasVal is "N".
                if (pclsBatch.IsOnlyEvt())
                {
                    if (!clsFunction.IsEmpty(pclsObject.XmlWJur))
                    { return varclsReturnFunc; }

                    if (!clsFunction.IsEmpty(pclsObject.XmlNotV))
                    { return varclsReturnFunc; }

                    if (!clsFunction.IsEmpty(pclsObject.PubQuery))
                    { return varclsReturnFunc; }
                }
                else if (clsFunction.IsEqual(varclsItem.BtiHasVal, "N"))
                {
                    if (!clsFunction.IsEmpty(pclsObject.XmlWJur))
                    { return varclsReturnFunc; }

                    if (!clsFunction.IsEmpty(pclsObject.XmlNotV))
                    { return varclsReturnFunc; }
                }

                // The requests below use the certificate, so a missing one ends the call with
                // error 9999 tagged CERTIFICATE.
                if (!await funcHasCertAsync())
                {
                    clsMessage varclsMessage = new clsMessage("E", "9999", "Certificado digital indisponível.", null, "CERTIFICATE");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                // One request object built on the cached certificate serves both fetches below.
                clsWebRequest varclsWebRequest = new clsWebRequest(_clsCertificate, 30.0, null);
                clsReturn varclsReturnHtml = await varclsWebRequest.funcGetAsync(pclsObject.XmlLink, null, true);

                if (varclsReturnHtml.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnHtml);
                    return varclsReturnFunc;
                }

                string varHtmlText = varclsReturnHtml.GetValue("HtmlCode");

                HtmlAgilityPack.HtmlDocument varclsHtml = varclsWebRequest.funcGetHtmlDoc(varHtmlText);

                string varHtmlError = varclsWebRequest.funcGetError(varclsHtml);

                // Text containing a processed-document tag is stored whole as "Object". Otherwise
                // a page error ends the call, and with neither the call goes on without an Object
                // value.
                if (varHtmlText.Contains("nfeProc") || varHtmlText.Contains("nfceProc"))
                {
                    varclsReturnFunc.AddValue(new clsValue("Object", varHtmlText));
                }
                else if (varHtmlText.Contains("cteProc") || varHtmlText.Contains("cteOSProc") || varHtmlText.Contains("cteSimpProc"))
                {
                    varclsReturnFunc.AddValue(new clsValue("Object", varHtmlText));
                }
                else if (!clsFunction.IsEmpty(varHtmlError))
                {
                    clsMessage varclsMessage = new clsMessage("E", "9999", varHtmlError, null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                // Items with PubQuery stop after the XML step, so events are fetched only when it
                // is empty.
                if (!clsFunction.IsEmpty(pclsObject.PubQuery))
                { return varclsReturnFunc; }

                string varUrl = clsFunction.funcGetValue(pclsObject.XmlLink, "");
                // For example, a link containing downloadNFe becomes the same link with
                // consultaCompleta in its place.
                varUrl = varUrl.Replace("downloadCTe", "consultaCompleta").Replace("downloadNFe", "consultaCompleta");

                clsReturn varclsReturn = await varclsWebRequest.funcGetAsync(varUrl, null, true);

                if (varclsReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn);
                }

                // Checks the whole result, so an error from the second request stops the call
                // before any parsing.
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                string varHtmlText2 = varclsReturn.GetValue("HtmlCode");

                HtmlAgilityPack.HtmlDocument varclsHtml2 = varclsWebRequest.funcGetHtmlDoc(varHtmlText2);

                string varHtmlError2 = varclsWebRequest.funcGetError(varclsHtml2);

                // A page error here ends the call only for event-only batches; other batches still
                // go on to parse the page.
                if (!clsFunction.IsEmpty(varHtmlError2) && pclsBatch.IsOnlyEvt())
                {
                    clsMessage varclsMessage2 = new clsMessage("E", "9999", varHtmlError2, null, "");
                    varclsReturnFunc.AddMessage(varclsMessage2);
                    return varclsReturnFunc;
                }

                clsReturn varclsReturn2 = new clsReturn();
                // Any model that funcIsNFe does not match goes to the CT-e event parser.
                if (clsFunction.funcIsNFe(varDocModel))
                { varclsReturn2 = await varclsDFeParse.funcGetNFeEventListAsync(_clsFilial, pclsObject.DocKey, varclsHtml2); }
                else
                { varclsReturn2 = await varclsDFeParse.funcGetCTeEventListAsync(_clsFilial, pclsObject.DocKey, varclsHtml2); }
                varclsReturnFunc.AddRange(varclsReturn2);
            }
            catch (Exception ex)
            {
                // The exception becomes part of the result, and values added before it stay.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
    }
}
