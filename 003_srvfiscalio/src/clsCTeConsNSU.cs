/*
 * Queries the CTe distribution service for one NSU at a time for a branch, walking upward from its
 * stored NSUCTe. The batch overload steps through consecutive numbers and hands each one to the
 * per-number overload. That overload sets the branch certificate, builds and sends the consNSU
 * request, passes the response to funcProcessResultAsync and saves the branch. The branch object
 * is shared state: NSUCTe, CTeInNsuMax and LastScanCTe are changed in place and saved together
 * with the clone taken in the constructor. A 656 answer blocks further queries for that CNPJ for
 * an hour through _List656Message.
 */
using data.fiscal.io;
using System;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsCTeConsNsu : clsAbsDFeService, intNSUScan 
    {
        /// <summary>
        /// Created again on every per-number call, after the certificate is set;
        /// funcProcessResultAsync uses it for the docZip nodes, so that method only works after
        /// this setup.
        /// </summary>
        private clsDFeWebService _clsApiService;

        public clsCTeConsNsu(FilialView pFilial)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }

        /// <summary>
        /// Collects the results of at most 21 single-number queries and stops at the first result
        /// with an error or a warning. The numbers come from a local counter seeded once from
        /// NSUCTe, not from NSUCTe re-read after each call. Example: NSUCTe 100 asks 101, 102 and
        /// so on, up to 121. A NSUCTe that converts to zero or less means nothing is asked, and an
        /// empty result is returned.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                bool varExitLoop = false;
                int varCounter = 0;
                long varNsuNumber = clsFunction.funcConvStrToLong(_Filial.NSUCTe);
                if (varNsuNumber <= 0) return varclsReturnFunc;

                while (!varExitLoop)
                {
                    // The number is raised before the first call, so the first NSU asked is NSUCTe
                    // + 1.
                    varNsuNumber = varNsuNumber + 1;
                    varCounter++;

                    clsReturn varclsReturn = await funcExecuteAsync(pBatchNum, varNsuNumber.ToString());

                    varclsReturnFunc.AddRange(varclsReturn);

                    if (varclsReturn.HasError)
                    {
                        varExitLoop = true;
                        break;
                    }

                    if (varclsReturn.HasWarning)
                    {
                        varExitLoop = true;
                        break;
                    }

                    if (varCounter > 20)
                    {
                        varExitLoop = true;
                        break;
                    }
                }
            }
            catch (System.Exception exception)
            {
                varclsReturnFunc.AddException(exception);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Each early return hands back what has been gathered so far. A certificate message, a
        /// non-positive number, an active 656 block or a failed web-service lookup ends the call
        /// before any request is sent.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(string pBatchNum, string pNSUNumber)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataFilial varclsDataFilial = new clsDataFilial();

            // The certificate result replaces the fresh return, and any message in it, of any
            // type, stops the call.
            varclsReturnFunc = await funcSetCertificateAsync(_Filial, false, false);
            if (varclsReturnFunc.HasMessage()) return varclsReturnFunc;

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);

            if (clsFunction.funcConvStrToLong(pNSUNumber) <= 0) return varclsReturnFunc;        

            string varMessageKey = _Filial.CNPJ + "-CTe-Consulta-Nsu";
            // The block is checked before any request, so a blocked CNPJ gets a local 656 warning
            // instead of another call to the service. The key holds the CNPJ, so each CNPJ has its
            // own hour. Example: a 656 recorded at 10:15 blocks calls until 11:15.
            if (_List656Message.TryGetValue(varMessageKey, out DateTime varDateTime))
            {
                if (varDateTime > DateTime.Now.AddHours(-1))
                {
                    string varMsg = "Rejeicao: Consumo Indevido (Ultrapassou o limite de 20 consultas por hora)";
                    varclsReturnFunc.AddWarn("656", varMsg);

                    return varclsReturnFunc;
                }
            }

            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("CTeDistribuicaoDFe", _Filial.Estado, "CTe");
            if (varclsReturnFunc.HasMessage()) return varclsReturnFunc;

            WebService varclsWebService = varclsReturnFunc.GetObject<WebService>("WebService");

            clsReturn varReturnXml = funcGenerateXML(pNSUNumber, varclsWebService);
            varclsReturnFunc.AddRange(varReturnXml);

            if (varclsReturnFunc.HasError) return varclsReturnFunc;

            XmlDocument varDocRequest = varReturnXml.GetObject<XmlDocument>("DocRequest");

            clsReturn varReturnRequest = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);

            varclsReturnFunc.AddRange(varReturnRequest);

            if (varclsReturnFunc.HasError) return varclsReturnFunc;

            XmlDocument varDocResponse = varReturnRequest.GetObject<XmlDocument>("DocResponse");

            clsReturn varReturnProcess = await funcProcessResultAsync(varDocResponse, pBatchNum);

            varclsReturnFunc.AddRange(varReturnProcess);

            // Only a positive maxNSU replaces CTeInNsuMax, so a missing tag or one that converts
            // to zero leaves the stored maximum as it was.
            long varUltNSU = clsFunction.funcConvStrToLong(_clsXmlHelper.Get(varDocResponse, "", "maxNSU"));

            if (varUltNSU > 0) _Filial.CTeInNsuMax = varUltNSU.ToString();

            // A 137 for the number after NSUCTe, below maxNSU, is a gap: NSUCTe steps over it, and
            // the number is queued to be asked again, as the bulk scan queues a missing NSU.
            long varAskedNSU = clsFunction.funcConvStrToLong(pNSUNumber);
            // Example: with NSUCTe 100 and maxNSU 150, a 137 for 101 sets NSUCTe to 101 and queues
            // 101. The same answer for 105 changes nothing, because 105 is not the next number.
            if (varclsReturnFunc.funcHasNumber("137") && varAskedNSU < varUltNSU && varAskedNSU == clsFunction.funcConvStrToLong(_Filial.NSUCTe) + 1)
            {
                _Filial.NSUCTe = varAskedNSU.ToString();
                varclsReturnFunc.AddRange(await _TaskScheduler.funcAddTaskToConsultaNsuNumberAsync(_Filial, "CTe", varAskedNSU));
            }

            if (varclsReturnFunc.funcHasNumber("589")) _Filial.LastScanCTe = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);

            // Each 656 replaces the recorded time for the key, so the one-hour block counts from
            // the latest 656.
            if (varclsReturnFunc.funcHasNumber("656")) _List656Message[varMessageKey] = DateTime.Now;

            return varclsReturnFunc;
        }

        /// <summary>
        /// A null response becomes warning 9999. A cStat that IsStatusOKDownload rejects becomes a
        /// warning carrying cStat and xMotivo, and processing ends there. An accepted cStat is
        /// recorded as a success message before the docZip nodes are processed.
        /// </summary>
        private async Task<clsReturn> funcProcessResultAsync(XmlDocument pDocResponse, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes clsDFeCode = new clsDFeCodes();

            string varCodeStatus = _clsXmlHelper.Get(pDocResponse, "", "cStat");
            string varDescStatus = _clsXmlHelper.Get(pDocResponse, "", "xMotivo");

            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }

            if (clsDFeCode.IsStatusOKDownload(varCodeStatus))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varCodeStatus, varDescStatus));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varCodeStatus, varDescStatus));

                return varclsReturnFunc;
            }

            using (XmlNodeList varXmlNodeList = pDocResponse.GetElementsByTagName("docZip"))
            {
                // The return holding the success message is passed in, and the result replaces it,
                // so the NSU values read below are the ones this call adds.
                varclsReturnFunc = await _clsApiService.funcProcessNodeListAsync(varclsReturnFunc, varXmlNodeList, true, false, "Sefaz", pBatchNum);
            }

            // The order of the values matters for the consecutive rule, and each advance is saved
            // at once. With NSUCTe 100, the values 101 then 102 leave NSUCTe at 102. With 102 then
            // 101, it ends at 101, because 102 was seen while NSUCTe was still 100.
            foreach (clsValue varclsValue in varclsReturnFunc.Values)
            {
                if (clsFunction.IsEqual(varclsValue.Name, "NSU", true))
                {
                    long varNSUDoc = clsFunction.funcConvStrToLong(varclsValue.Value);
                    long varNSUFilial = clsFunction.funcConvStrToLong(_Filial.NSUCTe);

                    // NSUCTe advances only for the next consecutive number. A document past a gap
                    // leaves it in place; the gap is stepped over (and queued to be tried again) once
                    // the service answers it with 137.
                    if (varNSUDoc == varNSUFilial + 1)
                    {
                        _Filial.NSUCTe = varNSUDoc.ToString();
                        clsDataFilial varclsDataFilial = new clsDataFilial();
                        await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);
                    }                    
                }
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the nodes in the order envelope, body, service, message data and distDFeInt. Each
        /// helper returns the node the next element is appended to. Any exception becomes error 999
        /// holding it, and no DocRequest value is added.
        /// </summary>
        private clsReturn funcGenerateXML(string pNSUNumber, WebService pclsWebService)
        {
            clsReturn varclsReturn = new clsReturn();

            try
            {
                XmlDocument varDocRequest = funcGetDocRequest();

                pNSUNumber = clsFunction.funcGetValue(pNSUNumber, "");

                XmlNode varEnvelope = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);

                XmlNode varBody = funcSetBody(varDocRequest, varEnvelope, pclsWebService.WBSOAP, pclsWebService.WBSACT);

                varBody = funcSetService(varDocRequest, varBody, pclsWebService.WBSTAG, pclsWebService.WBSACT);

                varBody = funcSetDadosMsg(varDocRequest, varBody, "cte", pclsWebService.WBSACT);

                XmlElement varDistNSU = varDocRequest.CreateElement("distDFeInt");

                varDistNSU.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/cte");
                varDistNSU.SetAttribute("versao", pclsWebService.WBSVRS);

                varBody.AppendChild(varDistNSU);

                varBody = varDistNSU;

                funcAddNode(varDocRequest, varBody, "tpAmb", pclsWebService.WBSENV);

                funcAddNode(varDocRequest, varBody, "cUFAutor", _Filial.Estado);

                string varCNPJ = clsFunction.funcGetValue(_Filial.CNPJ, "");
                varCNPJ = clsFunction.funcClearSpecialCaracter(varCNPJ);

                // What is left after funcClearSpecialCaracter picks the tag: up to 11 characters
                // are sent as CPF, and longer values as CNPJ. So a 14-digit company number goes as
                // CNPJ.
                if (varCNPJ.Length <= 11)
                    funcAddNode(varDocRequest, varBody, "CPF", varCNPJ);
                else
                    funcAddNode(varDocRequest, varBody, "CNPJ", varCNPJ);

                XmlElement varConsNSU = varDocRequest.CreateElement("consNSU");

                varBody.AppendChild(varConsNSU);

                varBody = varConsNSU;

                // Example: "101" becomes "000000000000101". PadLeft never shortens, so a value
                // longer than 15 characters is sent unchanged.
                string varNSU = pNSUNumber.PadLeft(15, '0');

                funcAddNode(varDocRequest, varBody, "NSU", varNSU);

                varclsReturn.AddValue("DocRequest", varDocRequest);
            }
            catch (Exception exception)
            {
                varclsReturn.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para Consultar NSU de CTe na SEFAZ.", exception));
            }

            return varclsReturn;
        }
    }
}
