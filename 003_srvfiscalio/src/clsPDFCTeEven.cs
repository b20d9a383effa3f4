/*
 * Builds PDFs for CT-e events. funcGetEvtAction turns the key into an action that says whether to
 * run and which event type applies. "CCe" and "Cancel" events are rendered from the document XML
 * and the event XML using the embedded DocRepCTeEvtCCe template. "CTeDesSrv" events are rendered
 * from data-layer records copied into the nested DocRepCTeEvtDS using the DocRepCteEvtDS template.
 * funcGenerateAsync exports the prepared FastReport report to a file and disposes it, while
 * funcGetReportAsync returns the report to the caller. Keys of other event types, or actions
 * marked not to run, return an empty clsReturn.
 */
using CTe.Classes;
using CTe.Classes.Servicos.Consulta;
using data.fiscal.io;
using FastReport;
using System;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Gera o PDF dos eventos do CTe.
    /// </summary>
    public class clsPDFCTeEven : clsAbsPdfObject, intPdfObject
    {

        /// <summary>
        /// Data-layer access to stored events, used to load the event and, for cancellations, the
        /// event it refers to.
        /// </summary>
        private clsDataEvent _clsDataEvent = new clsDataEvent();
        public clsPDFCTeEven(intXmlObject pXmlObject)
        {
            _XmlObject = pXmlObject;
        }
        /// <summary>
        /// Gera o arquivo PDF do evento.
        /// </summary>
        /// <param name="pclsFilial">The p Filial.</param>
        /// <param name="pChave">The p chave.</param>
        /// <param name="pclsDoc"></param>
        /// <returns></returns>
        public override async Task<clsReturn> funcGenerateAsync(data.fiscal.io.FilialView pclsFilial, string pChave, data.fiscal.io.Document pclsDoc)
        {
            // For a skipped or unsupported action, the return comes back with no values and no
            // error, and the file is never written.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsFunction.funcSetThreadCulture();
                //
                clsEvtAction pvarEvtAction = funcGetEvtAction(pChave);
                // Checked before the path is computed, so a skipped action does no file work.
                if (!pvarEvtAction.IsToExec) return varclsReturnFunc;
                string varPdfPath = funcGetFilePath(pclsFilial, pChave);
                //
                if (clsFunction.IsEqual(pvarEvtAction.EvtType, "CCe", "Cancel"))
                {
                    // funcIsEqual is given several candidates here, so both the correction letter
                    // and the cancellation go through the same template builder.
                    varclsReturnFunc = await funcGetReportEvtCCeCancelAsync(pclsFilial, pChave, pclsDoc);
                }
                else if (clsFunction.IsEqual(pvarEvtAction.EvtType, "CTeDesSrv"))
                {
                    // Service-disagreement events take the action itself, because the code,
                    // sequence and description stored on it pick out the event record and title
                    // the report.
                    varclsReturnFunc = await funcGetReportEvtDSAsync(pChave, pvarEvtAction, pclsDoc);
                }
                else
                    return varclsReturnFunc;
                //
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;
                // Both builders leave the prepared report under "Object" when they succeed.
                FastReport.Report varGeradorPdf = varclsReturnFunc.GetObject<FastReport.Report>("Object");
                // Turns off the export progress display, so the export runs without progress UI.
                FastReport.Export.Pdf.PDFExport varPDFExport = new FastReport.Export.Pdf.PDFExport();
                varPDFExport.ShowProgress = false;
                // The export writes the file and the report is disposed afterwards, so the caller
                // gets only the path. The return still holds the "Object" entry, which is not
                // cleared here.
                varGeradorPdf.Export(varPDFExport, varPdfPath);
                varGeradorPdf.Dispose();
                //
                varclsReturnFunc.AddValue(new clsValue("FILEPATH", varPdfPath));
                // Set only after a successful export. Early returns leave it as the new clsReturn
                // had it.
                varclsReturnFunc.ActionDone = true;
                varPdfPath = null;
            }
            catch (Exception exc)
            {
                string varErrorMSG = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG, exc));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Funcs the get report asynchronous.
        /// </summary>
        /// <param name="pclsFilial">The p Filial.</param>
        /// <param name="pChave">The p chave.</param>
        /// <param name="pclsDoc">The p CLS document.</param>
        /// <returns></returns>
        public async Task<clsReturn> funcGetReportAsync(data.fiscal.io.FilialView pclsFilial, string pChave, data.fiscal.io.Document pclsDoc)
        {
            // Uses the same dispatch as funcGenerateAsync but returns the prepared report instead
            // of a file. The caller must dispose the report.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsFunction.funcSetThreadCulture();
                //
                clsEvtAction pvarEvtAction = funcGetEvtAction(pChave);
                // A skipped action returns without any "Object" value, so callers must check for
                // one before reading it.
                if (!pvarEvtAction.IsToExec) return varclsReturnFunc;
                //
                if (clsFunction.IsEqual(pvarEvtAction.EvtType, "CCe", "Cancel"))
                {
                    varclsReturnFunc = await funcGetReportEvtCCeCancelAsync(pclsFilial, pChave, pclsDoc);
                }
                else if (clsFunction.IsEqual(pvarEvtAction.EvtType, "CTeDesSrv"))
                {
                    varclsReturnFunc = await funcGetReportEvtDSAsync(pChave, pvarEvtAction, pclsDoc);
                }
                else
                    return varclsReturnFunc;
                //
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;
                FastReport.Report varGeradorPdf = varclsReturnFunc.GetObject<FastReport.Report>("Object");
                // Adds the report again under "Object", on top of the entry the builder already
                // placed in the same return.
                varclsReturnFunc.AddValue(new clsValue("Object", varGeradorPdf));
            }
            catch (Exception exc)
            {
                string varErrorMSG = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG, exc));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Decides from the document model taken from the key, not from the file content, and
        /// rewrites CTeOS and cteOSProc to CTe and cteProc in a copy placed in the temporary
        /// folder. If the key is not a CT-e OS key or no temporary folder exists, the original path
        /// is returned unchanged.
        /// </summary>
        private string funcConvertCTeOStoCTeProc(string pDFeChave, string pXmlPath)
        {
            clsFileManager varclsFileManager = new clsFileManager();
            // pDFeChave must be the key whose model describes this file. The CCe/cancel builder
            // passes the event key for the event file and the document key for the document file.
            if (!clsFunction.funcIsCTeOs(clsFunction.funcGetDFeModel(pDFeChave)))
                return pXmlPath;
            string varTempFolder = varclsFileManager.funcGetTemporaryFolder();
            if (string.IsNullOrEmpty(varTempFolder))
                return pXmlPath;
            // The copy keeps the source file name, so the converted file replaces any earlier copy
            // with that name.
            string varFilePath = clsFunction.funcFixFilePath(varTempFolder + @"\" + new System.IO.FileInfo(pXmlPath).Name);
            string varXmlString = System.IO.File.ReadAllText(pXmlPath);
            // Both names are replaced everywhere, closing tags included, so the text deserializes
            // as cteProc.
            varXmlString = varXmlString.Replace("CTeOS", "CTe");
            varXmlString = varXmlString.Replace("cteOSProc", "cteProc");
            System.IO.File.WriteAllText(varFilePath, varXmlString);
            return varFilePath;
        }

        /// <summary>
        /// Funcs the get report evt cc e cancel asynchronous.
        /// </summary>
        /// <param name="pclsFilial">The p Filial.</param>
        /// <param name="pChave">The p chave.</param>
        /// <param name="pclsDoc"></param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetReportEvtCCeCancelAsync(data.fiscal.io.FilialView pclsFilial, string pChave, data.fiscal.io.Document pclsDoc)
        {
            // Loads the transported document and the event as two XML files, converting both when
            // the event key is a CT-e OS. Both are registered as data sources of the
            // correction/cancellation template, which is then prepared. Any missing or unreadable
            // file ends with an error message before the report is built.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //
                clsFunction.funcSetThreadCulture();
                //
                string varDFeChave = clsFunction.funcGetDFeKey(pChave);
                // funcGetDFeKey derives the key of the document the event belongs to. That key
                // fetches the document XML, while pChave itself fetches the event XML.
                string varXmlPathDocDFe = await _XmlObject.funcGetBinaryFileAsync(pclsFilial, varDFeChave, pclsDoc, "XML");
                if (!System.IO.File.Exists(varXmlPathDocDFe))
                {
                    string varErrorMSG = "XML não encontrado para gerar o PDF. Arquivo : " + varXmlPathDocDFe;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG));
                    return varclsReturnFunc;
                }
                //
                string varXmlPathEvento = await _XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, pclsDoc, "XML");
                // The event file is checked separately, so the error message names whichever file
                // is missing.
                if (!System.IO.File.Exists(varXmlPathEvento))
                {
                    string varErrorMSG = "XML não encontrado para gerar o PDF. Arquivo : " + varXmlPathEvento;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG));
                    return varclsReturnFunc;
                }
                //
                if(clsFunction.funcIsCTeOs(clsFunction.funcGetDFeModel(pChave)))
                {
                    // Only the event key's model is checked, and the result is applied to both
                    // files. Each conversion checks its own key again.
                    varXmlPathEvento = funcConvertCTeOStoCTeProc(pChave, varXmlPathEvento);
                    varXmlPathDocDFe = funcConvertCTeOStoCTeProc(varDFeChave, varXmlPathDocDFe);
                }
                // The first reads run without the retry flag. The loop below reads both files
                // again with the flag only after a failed preparation.
                cteProc varCteProc = GetDoc<cteProc>(varXmlPathDocDFe, false);
                if (varCteProc == null)
                {
                    string varErrorMSG = "Não foi possível deserializar o XML do documento. Arquivo : " + varXmlPathDocDFe;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG));
                    return varclsReturnFunc;
                }
                procEventoCTe varcteProc = GetDoc<CTe.Classes.Servicos.Consulta.procEventoCTe>(varXmlPathEvento, false);
                if (varcteProc == null)
                {
                    string varErrorMSG = "Não foi possível deserializar o XML do evento. Arquivo : " + varXmlPathEvento;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG));
                    return varclsReturnFunc;
                }
                //
                FastReport.Report varGeradorPdf = new FastReport.Report();
                // Allows at most two preparation attempts. An exception on the first attempt
                // switches to retry mode, and an exception on the second records the error and
                // leaves the loop anyway.
                bool isOkGeneratePDFVer1 = false;
                bool isRetry = false;
                while (!isOkGeneratePDFVer1)
                {
                    try
                    {
                        // Cleared at the start of each pass, so an exception recorded on the first
                        // attempt is dropped when the second attempt succeeds.
                        varclsReturnFunc.Clear();
                        if (isRetry)
                        {
                            // The retry pass deserializes both files again with the retry flag
                            // set, and replaces the objects read before the loop.
                            varCteProc = GetDoc<cteProc>(varXmlPathDocDFe, true);
                            varcteProc = GetDoc<procEventoCTe>(varXmlPathEvento, true);
                            
                        }
                        varGeradorPdf = new FastReport.Report();
                        // The template is an embedded resource loaded from memory, and a fresh
                        // Report is created on each pass, so a failed pass leaves nothing behind
                        // in the next one.
                        System.IO.MemoryStream varmsRelatorioModelo = new System.IO.MemoryStream((byte[])global::srv.fiscal.io.Properties.Resources.DocRepCTeEvtCCe);
                        //      
                        varGeradorPdf.Load(varmsRelatorioModelo);
                        // Each source is registered as a one-element array under the name the
                        // template binds to. The 20 is FastReport's maximum nesting depth for
                        // walking the object graph.
                        varGeradorPdf.RegisterData(new CTe.Classes.cteProc[] { varCteProc }, "cteProc", 20);
                        varGeradorPdf.RegisterData(new procEventoCTe[] { varcteProc }, "procEventoCTe", 20);
                        varGeradorPdf.GetDataSource("cteProc").Enabled = true;
                        varGeradorPdf.GetDataSource("procEventoCTe").Enabled = true;
                        // Fills the template's "desenvolvedor" parameter.
                        varGeradorPdf.SetParameterValue("desenvolvedor", "https://zalsaria");
                        //
                        try
                        {
                            // A failing Prepare is called once more right away. Only a second
                            // failure reaches the outer handler and counts as a failed attempt.
                            varGeradorPdf.Prepare();
                        }
                        catch
                        {
                            varGeradorPdf.Prepare();
                        }
                        isOkGeneratePDFVer1 = true;
                        break;
                    }
                    catch (Exception exc)
                    {
                        // The exception is kept in the return. After the second failure the loop
                        // ends and the report is still added below, next to the recorded
                        // exception.
                        varclsReturnFunc.AddException(exc);
                        if (isRetry)
                        {
                            isOkGeneratePDFVer1 = true;
                            break;
                        }
                        // Marks the next pass as the retry pass, which reads both files again.
                        isRetry = true;
                    }
                }
                //
                varclsReturnFunc.AddValue(new clsValue("Object", varGeradorPdf));

            }
            catch (Exception exc)
            {
                string varErrorMSG = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG, exc));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Funcs the get report evt ds asynchronous.
        /// </summary>
        /// <param name="pChave">The p chave.</param>
        /// <param name="pclsEvtAction"></param>
        /// <param name="pclsDoc"></param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetReportEvtDSAsync(string pChave, clsEvtAction pclsEvtAction, data.fiscal.io.Document pclsDoc)
        {
            // Builds the service-disagreement report from the database rather than from event XML.
            // It loads the document and the event (following a cancellation to the event it
            // cancels), copies the document into DocRepCTeEvtDS with the event details and the
            // issuer and payer partners, and prepares the DocRepCteEvtDS template.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //
                clsDataDoc varclsDataDoc = new clsDataDoc();
                // The action key is reduced to the document key, which then selects both the
                // document and its events.
                string varDocKey = clsFunction.funcGetDFeKey(pChave);
                
                // A document supplied by the caller is used as it is, and the database is queried
                // only when none was passed.
                data.fiscal.io.Document varclsDoc = pclsDoc ?? await varclsDataDoc.funcGetItemByChaveAsync(varDocKey);
                data.fiscal.io.Event varclsEvtCancel = new data.fiscal.io.Event();
                // The event is chosen by document key, event code and sequence, all taken from the
                // action.
                data.fiscal.io.Event varclsEvt = await _clsDataEvent.funcGetItemByKeyAsync(varDocKey, pclsEvtAction.EvtCode, pclsEvtAction.EvtSeqc);
                // A non-empty ProtRef means the loaded event refers to another protocol. The
                // loaded event is kept as the cancellation, and the event carrying that protocol
                // becomes the main event shown on the report.
                if (!clsFunction.IsEmpty(varclsEvt.ProtRef))
                {
                    varclsEvtCancel = varclsEvt.GetClone();
                    varclsEvt = await _clsDataEvent.funcGetItemByChaveProtcAsync(varDocKey, varclsEvtCancel.ProtRef);
                }
                // Makes sure the cancellation's Chave holds a value, using "" as the default. When
                // no cancellation applies, this object is the empty Event created above.
                varclsEvtCancel.Chave = clsFunction.funcGetValue(varclsEvtCancel.Chave, "");
                // Copies the document's fields into the report type, so the report shows the
                // document data next to the extra print fields.
                DocRepCTeEvtDS varclsDocReport = varclsDataDoc.funcCopy<data.fiscal.io.Document, DocRepCTeEvtDS>(varclsDoc);
                // Replaces the environment code with its description before printing. This changes
                // the loaded event object itself.
                varclsEvt.tpAmb = _clsDFeCodes.GetTpAmbDesc(varclsEvt.tpAmb);
                varclsDocReport.MainTitle = pclsEvtAction.EvtDesc;
                varclsDocReport.DocEvent = varclsEvt;
                varclsDocReport.EvtCancel = varclsEvtCancel;
                data.fiscal.io.clsDataPartner varclsDataPartner = new data.fiscal.io.clsDataPartner();
                // The branch record comes from the document's own Filial, not from a caller
                // argument, and is used to locate the XML.
                data.fiscal.io.FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                CTe.Classes.cteProc varCTeProc = new CTe.Classes.cteProc();
                string varXmlPath = await _XmlObject.funcGetBinaryFileAsync(varclsFilial, varclsDoc.Chave, varclsDoc, "XML");
                // Without the XML file the partner lookups get an empty cteProc. With the file,
                // CT-e OS content is converted first and then deserialized.
                if (System.IO.File.Exists(varXmlPath))
                {
                    varCTeProc = GetDoc<CTe.Classes.cteProc>(funcConvertCTeOStoCTeProc(varclsDoc.Chave, varXmlPath), false);
                }
                // Issuer and payer partners are resolved from the document together with whatever
                // cteProc was obtained above.
                varclsDocReport.EmitPartner = await clsSrvGeral.funcGetCTePartnerEmitAsync(varclsDoc, varCTeProc);
                varclsDocReport.TomadorPartner = await clsSrvGeral.funcGetCTePartnerTomadorAsync(varclsDoc, varCTeProc);
                FastReport.Report varGeradorPdf = new FastReport.Report();
                System.IO.MemoryStream varmsRelatorioModelo = new System.IO.MemoryStream((byte[])global::srv.fiscal.io.Properties.Resources.DocRepCteEvtDS);
                //      
                varGeradorPdf.Load(varmsRelatorioModelo);
                // The single report object is registered under the name "DocRepDesacordoSrv",
                // which the template binds to.
                varGeradorPdf.RegisterData(new DocRepCTeEvtDS[] { varclsDocReport }, "DocRepDesacordoSrv", 20);
                varGeradorPdf.GetDataSource("DocRepDesacordoSrv").Enabled = true;
                // This is FastReport's global configuration, so it turns off progress display for
                // every report prepared in the process, not just this one.
                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                varGeradorPdf.Prepare();
                varclsReturnFunc.AddValue(new clsValue("Object", varGeradorPdf));
            }
            catch (Exception exc)
            {
                string varErrorMSG = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorMSG, exc));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Report data source for service-disagreement events. It inherits every Document field and
        /// adds the title, printing data, the event, its cancellation, and the issuer and payer
        /// partners.
        /// </summary>
        public class DocRepCTeEvtDS : data.fiscal.io.Document
        {
            public DocRepCTeEvtDS() { }
            public string MainTitle { get; set; }
            public string DeveloperName { get; set; } = "https://zalsaria";
            /// <summary>
            /// Captured once when the object is constructed, formatted as day/month/year and
            /// 24-hour time, for example 05/03/2024 14:07:09.
            /// </summary>
            public string DateOfPrint { get; set; } = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            public data.fiscal.io.Event DocEvent { get; set; }
            public data.fiscal.io.Partner EmitPartner { get; set; }
            public data.fiscal.io.Partner TomadorPartner { get; set; }
            public string SalesStatus { get; set; } = string.Empty;
            public data.fiscal.io.Event EvtCancel { get; set; }
        }
    }
}
