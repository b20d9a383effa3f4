/*
 * Queries the national DF-e distribution web service for NF-e documents one NSU at a time,
 * starting after the NSU stored on the filial. funcExecuteAsync(batch) walks NSUs forward and
 * calls funcExecuteAsync(batch, nsu) for each. That call loads the certificate, finds the service
 * endpoint for the filial's state and builds the SOAP request in funcGenerateXML. It then sends
 * the request and hands the response to funcProcessResultAsync, which unpacks docZip nodes and
 * advances NSUNFe. The filial object, its clone and the shared _List656Message block map are the
 * state kept between calls.
 */
using System;
using data.fiscal.io;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFeConsNsu : clsAbsDFeService, intNSUScan
    {
        /// <summary>
        /// Rebuilt on every single-NSU call once the certificate is set; funcProcessResultAsync
        /// uses the instance built for the current call.
        /// </summary>
        private clsDFeWebService _clsApiService;

        public clsNFeConsNsu(FilialView pFilial)
        {
            _Filial = pFilial;
            // The clone is a snapshot taken once per instance and passed to every funcUpdateAsync
            // call as the baseline for the filial's changes.
            _FilialClone = _Filial.GetClone();
        }

        /// <summary>
        /// Scans successive NSUs and merges every per-NSU result into one return; any warning or
        /// error from a query ends the scan.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(string pBatchNum)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varExitLoop = false;
                var varCounter = 0;
                var varNsuNumber = _Filial.NSUNFe.funcConvStrToLong();

                // A stored NSU that is empty, unparsable or zero gives an empty result, so a
                // filial without a starting NSU is never scanned.
                if (varNsuNumber <= 0)
                {
                    return varclsReturnFunc;
                }

                do
                {
                    // The local counter moves on its own, so the first query is for stored NSU + 1
                    // (e.g. stored 100 asks 101, then 102).
                    varNsuNumber++;
                    varCounter++;

                    var varclsReturnArch = await funcExecuteAsync(pBatchNum, varNsuNumber.ToString());
                    varclsReturnFunc.AddRange(varclsReturnArch);

                    if (varclsReturnArch.HasError)
                    {
                        varExitLoop = true;
                        break;
                    }

                    if (varclsReturnArch.HasWarning)
                    {
                        varExitLoop = true;
                        break;
                    }

                    // The counter is checked after the query, so a scan with no warnings runs 21
                    // queries (counter 1 to 21) before stopping.
                    if (varCounter > 20)
                    {
                        varExitLoop = true;
                        break;
                    }

                } while (varExitLoop == false);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Queries one NSU and applies its side effects in this order: maxNSU, gap skipping, scan
        /// time, saving the filial, then the one-hour block.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(string pBatchNum, string pNSUNumber)
        {
            var varclsReturnFunc = new clsReturn();
            var varclsDataFilial = new clsDataFilial();

            // Any message from the certificate step, not only an error, stops the query before the
            // web service is touched.
            varclsReturnFunc = await funcSetCertificateAsync(_Filial, false, false);

            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);

            // Checked after the service object is built, so a non-positive NSU still replaces
            // _clsApiService but sends nothing.
            if (pNSUNumber.funcConvStrToLong() <= 0)
            {
                return varclsReturnFunc;
            }

            var varMessageKey = _Filial.CNPJ + "-NFe-Consulta-Nsu";

            _List656Message.TryGetValue(varMessageKey, out var varConsultCheck);

            // A missing key yields the default DateTime, which is older than one hour, so the
            // query proceeds; e.g. a 656 stored at 10:15 blocks a call at 11:00 but not one at
            // 11:20.
            if (varConsultCheck > DateTime.Now.AddHours(-1))
            {
                var varMessageText = "Rejeicao: Consumo Indevido (Ultrapassou o limite de 20 consultas por hora)";
                varclsReturnFunc.AddWarn("656", varMessageText);
                return varclsReturnFunc;
            }

            // The service lookup result replaces the accumulated return; its WebService value
            // supplies the SOAP settings and version for the request.
            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("NFeDistribuicaoDFe", _Filial.Estado, "NFe");

            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            var varWebService = varclsReturnFunc.GetObject<WebService>("WebService");
            var varclsReturnXml = funcGenerateXML(pNSUNumber, varWebService);

            varclsReturnFunc.AddRange(varclsReturnXml);

            if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }

            var varDocRequest = varclsReturnXml.GetObject<System.Xml.XmlDocument>("DocRequest");
            // Request and response travel as XmlDocument values under the keys DocRequest and
            // DocResponse.
            var varclsReturnSefaz = await _clsApiService.funcRequestAsync(varDocRequest, varWebService);

            varclsReturnFunc.AddRange(varclsReturnSefaz);

            if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }

            var varDocResponse = varclsReturnSefaz.GetObject<System.Xml.XmlDocument>("DocResponse");
            var varclsReturnResul = await funcProcessResultAsync(varDocResponse, pBatchNum);

            varclsReturnFunc.AddRange(varclsReturnResul);

            // maxNSU is read even when the status was not OK, and only a positive value overwrites
            // NFeInNsuMax.
            var varMaxNSU = _clsXmlHelper.Get(varDocResponse, "", "maxNSU").funcConvStrToLong();

            if (varMaxNSU > 0)
            {
                _Filial.NFeInNsuMax = varMaxNSU.ToString();
            }

            // A 137 for the number after NSUNFe, below maxNSU, is a gap: NSUNFe steps over it, and
            // the number is queued to be asked again, as the bulk scan queues a missing NSU.
            var varAskedNSU = pNSUNumber.funcConvStrToLong();

            if (varclsReturnFunc.funcHasNumber("137") && varAskedNSU < varMaxNSU && varAskedNSU == _Filial.NSUNFe.funcConvStrToLong() + 1)
            {
                _Filial.NSUNFe = varAskedNSU.ToString();
                varclsReturnFunc.AddRange(await _TaskScheduler.funcAddTaskToConsultaNsuNumberAsync(_Filial, "NFe", varAskedNSU));
            }

            // A 589 anywhere in the merged messages stamps the scan time in a sortable
            // yyyy-MM-ddTHH:mm:ss form.
            if (varclsReturnFunc.funcHasNumber("589"))
            {
                _Filial.LastScanNFe = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            }

            // The filial is saved on every query that reaches the service, after NSUNFe,
            // NFeInNsuMax and LastScanNFe have been set.
            await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);

            // Each 656 stores the current time for the key, so the CNPJ is blocked for one hour
            // after the latest 656 recorded.
            if (varclsReturnFunc.funcHasNumber("656") == true)
            {
                _List656Message[varMessageKey] = DateTime.Now;
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns the service response into messages and saved documents, then advances NSUNFe from
        /// the NSU values that the node processing reports.
        /// </summary>
        private async Task<clsReturn> funcProcessResultAsync(System.Xml.XmlDocument pDocResponse, string pBatchNum)
        {
            var varclsReturnFunc = new clsReturn();
            var varclsCodes = new clsDFeCodes();
            var varclsDataFilial = new clsDataFilial();

            var varStatus = _clsXmlHelper.Get(pDocResponse, "", "cStat");
            var varMessage = _clsXmlHelper.Get(pDocResponse, "", "xMotivo");

            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }

            // Only statuses accepted by IsStatusOKDownload go on to document processing; any other
            // cStat comes back as a warning, which also stops the outer scan.
            if (varclsCodes.IsStatusOKDownload(varStatus))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varStatus, varMessage));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varStatus, varMessage));
                return varclsReturnFunc;
            }

            using (var varXmlNodeList = pDocResponse.GetElementsByTagName("docZip"))
            {
                // The node processing receives the return holding the status message and passes
                // back the return that replaces it, including any NSU values.
                varclsReturnFunc = await _clsApiService.funcProcessNodeListAsync(varclsReturnFunc, varXmlNodeList, true, false, "Sefaz", pBatchNum);
            }

            // The stored NSU moves forward only by exactly one per value (e.g. stored 100 accepts
            // 101, then 102), so a document past a gap leaves the branch at the last consecutive
            // number; the gap is stepped over once the service answers it with 137.
            foreach (var varHelperItem in varclsReturnFunc.Values)
            {
                if (!varHelperItem.Name.IsEqual("NSU", true))
                {
                    continue;
                }

                var varLastNsu = varHelperItem.Value.funcConvStrToLong();
                var varCurrentNsu = _Filial.NSUNFe.funcConvStrToLong();

                // NSU values that are not exactly one past the stored NSU are skipped, including
                // repeats of numbers already stored.
                if (varLastNsu != varCurrentNsu + 1)
                {
                    continue;
                }

                _Filial.NSUNFe = varLastNsu.ToString();
                // Each accepted NSU is saved at once, so a failure later in the list keeps the
                // progress already made.
                await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the SOAP envelope, body, service and message nodes through the base helpers, then
        /// nests distDFeInt with the environment, state, taxpayer id and consNSU inside them.
        /// </summary>
        private clsReturn funcGenerateXML(string pNSUNumber, WebService pclsWebService)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varDocRequest = funcGetDocRequest();
                pNSUNumber = pNSUNumber.funcGetValue("");

                var varEnvelope = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                var varElement = funcSetBody(varDocRequest, varEnvelope, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varElement = funcSetService(varDocRequest, varElement, pclsWebService.WBSTAG, pclsWebService.WBSACT);
                varElement = funcSetDadosMsg(varDocRequest, varElement, "nfe", pclsWebService.WBSACT);

                var varDistDf = varDocRequest.CreateElement("distDFeInt");
                varDistDf.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varDistDf.SetAttribute("versao", pclsWebService.WBSVRS);
                varElement.AppendChild(varDistDf);
                varElement = varDistDf;

                funcAddNode(varDocRequest, varElement, "tpAmb", pclsWebService.WBSENV);
                funcAddNode(varDocRequest, varElement, "cUFAutor", _Filial.Estado);

                var varCnpjCpf = _Filial.CNPJ.funcGetValue("");
                varCnpjCpf = varCnpjCpf.funcClearSpecialCaracter();

                // A cleaned identifier of up to 11 characters is sent as CPF, and a longer one as
                // CNPJ.
                if (varCnpjCpf.Length <= 11)
                {
                    funcAddNode(varDocRequest, varElement, "CPF", varCnpjCpf);
                }
                else
                {
                    funcAddNode(varDocRequest, varElement, "CNPJ", varCnpjCpf);
                }

                var varConsNsu = varDocRequest.CreateElement("consNSU");
                varElement.AppendChild(varConsNsu);
                varElement = varConsNsu;

                // The NSU is zero-padded to 15 characters, e.g. "101" becomes "000000000000101".
                var varNSUNumber = pNSUNumber.PadLeft(15, '0');
                funcAddNode(varDocRequest, varElement, "NSU", varNSUNumber);

                varclsReturnFunc.AddValue("DocRequest", varDocRequest);
            }
            catch (Exception e)
            {
                // Any exception while building the XML becomes an E message, so the caller's
                // HasError check returns before sending.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para Consultar NSU de NFe na SEFAZ.", e));
            }

            return varclsReturnFunc;
        }
    }
}
