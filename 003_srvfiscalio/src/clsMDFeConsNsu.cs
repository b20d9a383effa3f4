/*
 * Queries the MDFe distribution service one NSU at a time for a filial, starting just past the
 * number stored in NSUMDFe. The one-argument overload walks forward through up to 21 numbers. For
 * each one it calls the two-argument overload, which sets the certificate, resolves the
 * MDFeDistribuicaoDFe endpoint, builds a consNSU SOAP request, sends it and passes the response to
 * funcProcessResultAsync. Both that overload and the result processing can move NSUMDFe forward,
 * and both persist the filial through clsDataFilial. A timestamp per CNPJ in _List656Message
 * blocks further requests for an hour after a 656 reply.
 */
using System;
using System.Xml;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsMDFeConsNsu : clsAbsDFeService, intNSUScan
    {
        /// <summary>
        /// Rebuilt on every single-NSU call; funcProcessResultAsync depends on it being set by the
        /// call that invoked it.
        /// </summary>
        private clsDFeWebService _clsApiService;

        public clsMDFeConsNsu(FilialView pFilial)
        {
            _Filial = pFilial;
            // Taken once, so every funcUpdateAsync call in this class receives this same
            // constructor-time clone alongside the live filial.
            _FilialClone = _Filial.GetClone();
        }

        public async Task<clsReturn> funcExecuteAsync(string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                long varNsuNumber;
                bool varExitLoop = false;
                int varCounter = 0;
                varNsuNumber = clsFunction.funcConvStrToLong(((Filial)_Filial).NSUMDFe);
                // A stored NSUMDFe of zero or less returns an empty result and sends no request.
                if (varNsuNumber <= 0) { return varclsReturnFunc; }
                while (!varExitLoop)
                {
                    // A gap is answered with 137, which ends the walk; its number is saved first,
                    // so the next walk starts past it.
                    varNsuNumber++;
                    // The counter rises before each call and the loop exits only once it passes
                    // 20, so at most 21 numbers are asked. With NSUMDFe at 500, that is 501
                    // through 521.
                    varCounter++;
                    clsReturn varclsReturnNsu = await funcExecuteAsync(pBatchNum, varNsuNumber.ToString());
                    varclsReturnFunc.AddRange(varclsReturnNsu);
                    // Any error or warning from a single query ends the walk, including the local
                    // 656 throttle warning, so a blocked CNPJ costs no further calls.
                    if (varclsReturnNsu.HasError) { varExitLoop = true; }
                    else if (varclsReturnNsu.HasWarning) { varExitLoop = true; }
                    else if (varCounter > 20) { varExitLoop = true; }
                }
            }
            catch (Exception Error)
            {
                varclsReturnFunc.AddException(Error);
            }
            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcExecuteAsync(string pBatchNum, string pNSUNumber)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataFilial varclsDataFilial = new clsDataFilial();

            // Any message from certificate setup stops the query, warnings as well as errors.
            varclsReturnFunc = await funcSetCertificateAsync(_Filial, false);
            if (varclsReturnFunc.HasMessage()) {
                return varclsReturnFunc;
            }

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);

            // The certificate and service object are already prepared here, so an NSU of zero or
            // less still does that work before returning an empty result.
            if (clsFunction.funcConvStrToLong(pNSUNumber) <= 0) {
                return varclsReturnFunc;
            }

            string varMessageKey = ((Filial)_Filial).CNPJ + "-MDFe-Consulta-Nsu";
            // The key includes the CNPJ, so the throttle applies to one CNPJ only. If a 656 was
            // recorded at 10:00, every call before 11:00 gets a local 656 warning and sends
            // nothing.
            if (_List656Message.TryGetValue(varMessageKey, out DateTime varDateTime))
            {
                if(varDateTime > DateTime.Now.AddHours(-1))
                {
                    string varMessage = "Rejeicao: Consumo Indevido (Ultrapassou o limite de 20 consultas por hora)";
                    varclsReturnFunc.AddWarn("656", varMessage);
                    return varclsReturnFunc;
                }
            }

            // Returns on any message, so a missing or unresolved endpoint ends the query before
            // the XML is built.
            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("MDFeDistribuicaoDFe", ((Filial)_Filial).Estado, "MDFe");
            if (varclsReturnFunc.HasMessage()) {
                return varclsReturnFunc;
            }
            WebService varclsWebService = varclsReturnFunc.GetObject<WebService>("WebService");

            clsReturn varclsReturnSub = funcGenerateXML(pNSUNumber, varclsWebService);
            varclsReturnFunc.AddRange(varclsReturnSub);
            // Only errors stop here; warnings from XML generation are kept and the request still
            // goes out.
            if (varclsReturnFunc.HasError) {
                return varclsReturnFunc;
            }
            XmlDocument varDocRequest = varclsReturnSub.GetObject<XmlDocument>("DocRequest");

            varclsReturnSub = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);
            varclsReturnFunc.AddRange(varclsReturnSub);
            if (varclsReturnFunc.HasError) {
                return varclsReturnFunc;
            }
            XmlDocument varDocResponse = varclsReturnSub.GetObject<XmlDocument>("DocResponse");

            // Status and document handling happen inside funcProcessResultAsync, which may already
            // have advanced NSUMDFe before the gap check below reads it.
            varclsReturnSub = await funcProcessResultAsync(varDocResponse, pBatchNum);
            varclsReturnFunc.AddRange(varclsReturnSub);

            // maxNSU is read whatever cStat the service returned, and MDFeInNsuMax is overwritten
            // only by a positive value.
            long varMaxNSU = clsFunction.funcConvStrToLong(_clsXmlHelper.Get(varDocResponse, "", "maxNSU", clsXmlHelper.enReturn.OnlyValue));
            if (varMaxNSU > 0) {
                ((Filial)_Filial).MDFeInNsuMax = varMaxNSU.ToString();
            }

            // A 137 for the number after NSUMDFe, below maxNSU, is a gap: NSUMDFe steps over it, and
            // the number is queued to be asked again, as the bulk scan queues a missing NSU.
            long varAskedNSU = clsFunction.funcConvStrToLong(pNSUNumber);
            // Example: NSUMDFe is 100, 101 is asked, maxNSU is 150 and the reply is 137. NSUMDFe
            // becomes 101 and 101 is queued. If 160 were asked instead, nothing would change.
            if (varclsReturnFunc.funcHasNumber("137") && varAskedNSU < varMaxNSU && varAskedNSU == clsFunction.funcConvStrToLong(((Filial)_Filial).NSUMDFe) + 1) {
                ((Filial)_Filial).NSUMDFe = varAskedNSU.ToString();
                varclsReturnFunc.AddRange(await _TaskScheduler.funcAddTaskToConsultaNsuNumberAsync(_Filial, "MDFe", varAskedNSU));
            }

            // A 589 reply stamps LastScanMDFe with the current local time.
            if (varclsReturnFunc.funcHasNumber("589")) {
                ((Filial)_Filial).LastScanMDFe = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            }

            // Runs on every query that reaches this point, whether or not a field changed.
            await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone);

            //add to message 656
            if (varclsReturnFunc.funcHasNumber("656"))
            {
                // Each 656 replaces the timestamp, so a later 656 extends the hour.
                _List656Message[varMessageKey] = DateTime.Now;
            }

            return varclsReturnFunc;
        }

        //****************************************************************
        //===> Process Result
        //****************************************************************
        private async Task<clsReturn> funcProcessResultAsync(XmlDocument pDocResponse, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            string varStatus = _clsXmlHelper.Get(pDocResponse, "", "cStat", clsXmlHelper.enReturn.OnlyValue);
            string varMotive = _clsXmlHelper.Get(pDocResponse, "", "xMotivo", clsXmlHelper.enReturn.OnlyValue);

            // A null response yields only a W 9999 message. No documents are processed and NSUMDFe
            // is left as it was.
            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(
                    new clsMessage("W", "9999", "Informação não retornada pela SEFAZ", null));
                //===> RETURN
                return varclsReturnFunc;
            }

            // Only a status accepted by IsStatusOKDownload goes on to document processing. Any
            // other status is returned as a W message carrying the service's own code and reason.
            if (varclsDFeCodes.IsStatusOKDownload(varStatus))
            {
                varclsReturnFunc.AddMessage(
                    new clsMessage("S", varStatus, varMotive, null));
            }
            else
            {
                varclsReturnFunc.AddMessage(
                    new clsMessage("W", varStatus, varMotive, null));
                //===> RETURN
                return varclsReturnFunc;
            }

            //===> Process docZip
            using (XmlNodeList varXmlNodeList = pDocResponse.GetElementsByTagName("docZip"))
            {
                // The result of funcProcessNodeListAsync replaces varclsReturnFunc, and the NSU
                // values checked below are read from it.
                varclsReturnFunc = await _clsApiService.funcProcessNodeListAsync(varclsReturnFunc, varXmlNodeList, true, false, "Sefaz", pBatchNum, "");
            }

            //atualizar o NSU em caso de sucesso
            foreach (clsValue item in varclsReturnFunc.Values)
            {
                // NSUMDFe only moves forward by exactly one. A document past a gap or an
                // out-of-order value leaves it unchanged; a gap is stepped over only once the
                // service answers it with 137.
                if (clsFunction.IsEqual(item.Name, "NSU"))
                {
                    long varReceivedNSU = clsFunction.funcConvStrToLong(item.Value);                    
                    long varLastNSU = clsFunction.funcConvStrToLong(((Filial)_Filial).NSUMDFe);
                    // NSUMDFe is re-read on each pass, so consecutive values can chain. From 100,
                    // values 101 and 102 in that order end at 102. Values 102 then 101 end at 101,
                    // and 102 alone leaves it at 100.
                    if (varReceivedNSU == (varLastNSU + 1))
                    {
                        ((Filial)_Filial).NSUMDFe = varReceivedNSU.ToString();

                        clsDataFilial varclsDataFilial = new clsDataFilial();
                        // Each single step is persisted at once, so an exception later in the list
                        // does not lose the steps already taken.
                        await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone);
                    }
                }
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Geração do arquivo XML de Entrada de Consulta
        /// no formato do MDFe
        /// </summary>
        private clsReturn funcGenerateXML(string pNSUNumber, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varDocRequest = funcGetDocRequest();

                // A null NSU becomes empty and is padded to fifteen zeros below.
                pNSUNumber = clsFunction.funcGetValue(pNSUNumber, "");

                XmlNode varXmlNodeRoot = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                XmlNode varXmlNodeCabecMsg = funcSetHeader(varDocRequest, varXmlNodeRoot, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNodeCabecMsg = funcSetCabecMsg(varDocRequest, varXmlNodeCabecMsg, "mdfe", pclsWebService.WBSACT);
                funcAddNode(varDocRequest, varXmlNodeCabecMsg, "cUF", ((Filial)_Filial).Estado);
                funcAddNode(varDocRequest, varXmlNodeCabecMsg, "versaoDados", pclsWebService.WBSVRS);
                XmlNode varXmlNodeDadosMsg = funcSetBody(varDocRequest, varXmlNodeRoot, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNodeDadosMsg = funcSetDadosMsg(varDocRequest, varXmlNodeDadosMsg, "mdfe", pclsWebService.WBSACT);

                XmlElement varXmlRequest = varDocRequest.CreateElement("distDFeInt");
                varXmlRequest.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/mdfe");
                varXmlRequest.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlNodeDadosMsg.AppendChild(varXmlRequest);
                varXmlNodeDadosMsg = varXmlRequest;

                funcAddNode(varDocRequest, varXmlNodeDadosMsg, "tpAmb", pclsWebService.WBSENV);

                string varCPFCNPJ = clsFunction.funcGetValue(((Filial)_Filial).CNPJ, "");
                varCPFCNPJ = clsFunction.funcClearSpecialCaracter(varCPFCNPJ);

                // The document number is stripped of special characters first. Eleven or fewer
                // digits go out as CPF; anything longer goes out as CNPJ.
                if (varCPFCNPJ.Length <= 11)
                {
                    funcAddNode(varDocRequest, varXmlNodeDadosMsg, "CPF", varCPFCNPJ);
                }
                else
                {
                    funcAddNode(varDocRequest, varXmlNodeDadosMsg, "CNPJ", varCPFCNPJ);
                }

                XmlElement varchNFe = varDocRequest.CreateElement("consNSU");
                varXmlNodeDadosMsg.AppendChild(varchNFe);

                varXmlNodeDadosMsg = varchNFe;

                // NSU
                pNSUNumber = pNSUNumber.PadLeft(15, '0');
                // PadLeft to 15 characters turns "123" into "000000000000123". A longer value is
                // sent unchanged, because PadLeft never truncates.
                funcAddNode(varDocRequest, varXmlNodeDadosMsg, "NSU", pNSUNumber);

                varclsReturnFunc.AddValue("DocRequest", varDocRequest);
            }
            catch (Exception Error)
            {
                // Any exception while building the XML becomes an E 999 message. No DocRequest
                // value is added, and the caller stops on HasError.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para Consultar NSU de MDFe na SEFAZ.", Error));
            }

            return varclsReturnFunc;
        }

    }
}
