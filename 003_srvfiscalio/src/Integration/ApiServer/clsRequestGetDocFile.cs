/*
 * Serves a stored document's file for a document key, and the HTTP route the request came in on
 * picks the output form. funcExecuteAsync loads configuration and lists the documents for the
 * parameter. It resolves the first one whose XML file exists on disk. Then, by route, it returns
 * that XML, or a PDF or one of two EDI files that clsSenderByApiWeb generates from it. Each
 * successful form ends in funcGetObject, which reads the file and returns it Base64-encoded inside
 * a JSON model under the "Object" value, while failures come back as messages on the clsReturn.
 */
namespace srv.fiscal.io.Integration.ApiServer
{
    using data.fiscal.io;
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;
    using util.fiscal.io;

    public class clsRequestGetDocFile : clsAbsRequestEngine, intApiRequestData
    {
        private clsDataDoc varclsDataDoc = new clsDataDoc();
        private clsDataFilial varclsDataFilial = new clsDataFilial();
        
        public clsRequestGetDocFile(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, string pHttpRouter)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
            // Upper-casing the route once here makes the Contains checks in funcExecuteAsync
            // case-insensitive, e.g. "/doc/pdf" selects the PDF branch.
            this.varHttpRouter = clsFunction.funcGetValue(pHttpRouter, "").ToUpper();
        }

        public async Task<clsReturn> funcExecuteAsync(string pParameter, string pRequest)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // This local shadows the varclsConfig member set by the constructor, so the file
                // lookup, the sender and the release below all use this freshly loaded
                // configuration.
                Configuration varclsConfig = await new data.fiscal.io.clsDataConfig().funcGetItemByKeyAsync("", true);

                string varParameter = funcGetParameter(pParameter);
                List<Document> varclsDocList = await varclsDataDoc.funcGetListByChaveAsync(varParameter);

                FilialView varclsFilial = new FilialView();
                string varXmlFilePath = string.Empty;
                // The first document that has an XML flag and whose resolved file exists wins. The
                // break also leaves varclsFilial set to that document's filial, which supplies the
                // CNPJ for PDF and EDI generation.
                foreach (data.fiscal.io.Document varDocItem in varclsDocList)
                {
                    if (!string.IsNullOrEmpty(varDocItem.HasXml))
                    {
                        varclsFilial = await varclsDataFilial.funcGetItemByKeyAsync(varDocItem.Filial, false);
                        string varFilePath = await clsDataGeral.funcGetBinaryFileAsync(varclsConfig, varclsFilial, varDocItem.Chave, varDocItem, "XML");
                        if (File.Exists(varFilePath))
                        {
                            varXmlFilePath = varFilePath;
                            break;
                        }
                    }
                }

                srv.fiscal.io.clsSenderByApiWeb varclsSenderByApiWeb = new srv.fiscal.io.clsSenderByApiWeb(varclsConfig, this.varclsChannel, this.varclsTracer);

                // Reached when the list was empty or no listed document had an existing XML file;
                // the sender built above is then discarded unused.
                if (string.IsNullOrEmpty(varXmlFilePath))
                {
                    clsMessage olclsMessageFunc = new clsMessage("E", "NOTFOUND", "Documento não encontrado.", null, "");
                    varclsReturnFunc.AddMessage(olclsMessageFunc);

                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", "--> Arquivo a Processar : " + varXmlFilePath, "funcExecuteAsync");

                // Branch order matters: a route containing both "XML" and "PDF" is served as XML.
                // A route matching none of the four keeps the empty clsReturn, so the call returns
                // with neither value nor message.
                if (varHttpRouter.Contains("XML"))
                {
                    varclsReturnFunc = funcGetObject("XML", varXmlFilePath);
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", "-> Resposta : " + varclsReturnFunc.GetValue("Object"), "funcExecuteAsync");
                }
                else if (varHttpRouter.Contains("PDF"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", "--> Gerando arquivo PDF a partir do XML", "funcExecuteAsync");

                    varclsReturnFunc = await varclsSenderByApiWeb.funcGetPdfFileNameAsync(varXmlFilePath, ((Filial)varclsFilial).CNPJ);
                    // When no usable PDF path comes back, the sender's own clsReturn is returned
                    // as is; its error or warning is only traced, not changed.
                    string varPdfFile = varclsReturnFunc.GetValue("PDF-FILE");
                    if (!string.IsNullOrEmpty(varPdfFile) && File.Exists(varPdfFile))
                    {
                        varclsReturnFunc = funcGetObject("PDF", varPdfFile);
                    }
                    else if (varclsReturnFunc.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", "-> Erro : " + varclsReturnFunc.funcGetMessageResult(), "funcExecuteAsync");
                    }
                    else if (varclsReturnFunc.HasWarning)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", "-> Aviso : " + varclsReturnFunc.funcGetMessageResult(), "funcExecuteAsync");
                    }
                    // Runs after funcGetObject has already read the PDF bytes into the response,
                    // whether or not a PDF was produced.
                    varclsSenderByApiWeb.funcReleasePdfFile();
                }
                else if (varHttpRouter.Contains("EDINOTFIS"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", "--> Gerando arquivo EDI NotFis a partir do XML", "funcExecuteAsync");

                    // Same pattern as the PDF branch, with the EDI type selecting NotFis output
                    // and the path read from "EDI-FILE".
                    varclsReturnFunc = await varclsSenderByApiWeb.funcGetEdiFileNameAsync(varXmlFilePath, ((Filial)varclsFilial).CNPJ, enEdiType.EdiNotFis);
                    string varEdiFile = varclsReturnFunc.GetValue("EDI-FILE");
                    if (!string.IsNullOrEmpty(varEdiFile) && File.Exists(varEdiFile))
                    {
                        varclsReturnFunc = funcGetObject("EDI NotFis", varEdiFile);
                    }
                    else if (varclsReturnFunc.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", "-> Erro : " + varclsReturnFunc.funcGetMessageResult(), "funcExecuteAsync");
                    }
                    else if (varclsReturnFunc.HasWarning)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", "-> Aviso : " + varclsReturnFunc.funcGetMessageResult(), "funcExecuteAsync");
                    }
                }
                else if (varHttpRouter.Contains("EDICONEMB"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", "--> Gerando arquivo EDI Conemb a partir do XML", "funcExecuteAsync");

                    // Identical to the NotFis branch except for the enEdiType value passed and the
                    // ObjType label "EDI Conemb".
                    varclsReturnFunc = await varclsSenderByApiWeb.funcGetEdiFileNameAsync(varXmlFilePath, ((Filial)varclsFilial).CNPJ, enEdiType.EditConemb);
                    string varEdiFile = varclsReturnFunc.GetValue("EDI-FILE");
                    if (!string.IsNullOrEmpty(varEdiFile) && File.Exists(varEdiFile))
                    {
                        varclsReturnFunc = funcGetObject("EDI Conemb", varEdiFile);
                    }
                    else if (varclsReturnFunc.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", "-> Erro : " + varclsReturnFunc.funcGetMessageResult(), "funcExecuteAsync");
                    }
                    else if (varclsReturnFunc.HasWarning)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", "-> Aviso : " + varclsReturnFunc.funcGetMessageResult(), "funcExecuteAsync");
                    }
                }

                // Releases the resolved XML after every format branch; it is skipped when an
                // exception jumps to the catch below.
                clsDataGeral.funcReleaseBinary(varclsConfig, varXmlFilePath);
            }
            catch (System.Exception ex)
            {
                // The error is added to whatever varclsReturnFunc holds at that point, which may
                // already be a result returned by the sender.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Wraps one file into the response JSON; a missing or unreadable file yields error 9999
        /// and no "Object" value.
        /// </summary>
        public clsReturn funcGetObject(string pFileType, string pFileSource)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The whole file is read into memory and Base64-encoded; ObjGzip carries these
                // bytes as read, with no compression step in this method.
                string varBytes = System.Convert.ToBase64String(File.ReadAllBytes(pFileSource));
                // ObjKey is the bare file name, e.g. "/tmp/ABC123.xml" gives "ABC123", so the key
                // follows how the file was named on disk, not the requested parameter.
                string varKey = Path.GetFileNameWithoutExtension(pFileSource);
                clsApiGetDocFileModel varclsApiGetDocFileModel = new clsApiGetDocFileModel()
                {
                    ObjKey = varKey,
                    ObjType = pFileType,
                    ObjGzip = varBytes
                };

                string varDocJson = JsonConvert.SerializeObject(varclsApiGetDocFileModel);
                varclsReturnFunc.AddValue(new clsValue("Object", varDocJson));
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }
    }

    /// <summary>
    /// Response shape serialized by funcGetObject: ObjKey is the file name without extension,
    /// ObjType the label passed in ("XML", "PDF", "EDI NotFis" or "EDI Conemb"), ObjGzip the Base64
    /// content.
    /// </summary>
    public class clsApiGetDocFileModel
    {
        public string ObjKey { get; set; }
        public string ObjType { get; set; }
        public string ObjGzip { get; set; }

        public clsApiGetDocFileModel()
        { }
    }
}
