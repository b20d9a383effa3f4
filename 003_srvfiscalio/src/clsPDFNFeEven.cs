/*
 * Builds FastReport reports for events tied to an electronic fiscal document: cancellation,
 * correction letter (CCe), Suframa, export averbação confirmation and recipient manifestation. It
 * can return the prepared report or export it to a PDF file. Both public entry points resolve an
 * event action from the key with funcGetEvtAction, skip it when IsToExec is false, and pick one
 * private builder by EvtType. Each builder gathers document, event and partner data from the data
 * layer and the stored NFe XML. It fills one of the nested report-model classes, loads an embedded
 * template, registers the data and calls Prepare. The prepared report goes back under the "Object"
 * key of a clsReturn, and exceptions become clsMessage entries with code "9999" instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Data;
using util.fiscal.io;
using data.fiscal.io;
using srv.fiscal.io;
using FastReport;
using FastReport.Export.Pdf;
using NFe.Classes;
using NFe.Classes.Servicos.Consulta;

namespace srv.fiscal.io
{
    /// <summary>
    /// Report generator for document events. Every builder locates XML files through _XmlObject,
    /// which the constructor sets.
    /// </summary>
    public class clsPDFNFeEven : clsAbsPdfObject, intPdfObject
    {
        // construtores da classe
        public clsPDFNFeEven(intXmlObject pXmlObject)
        {
            // No null check here; a null source only fails later, when a builder calls
            // funcGetBinaryFileAsync, and that exception is caught into the result's messages.
            _XmlObject = pXmlObject;
        }

        // implementação da interface
        #region Interface Implementation

        public override async Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            // This result is returned as is for skipped or unknown events, so it then carries no
            // FILEPATH value and ActionDone stays unset. When a builder runs, its own result
            // replaces this one.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Runs before any builder, so everything the builders read and format happens
                // under the culture that clsFunction sets for this thread.
                clsFunction.funcSetThreadCulture();
                clsEvtAction varclsEvtAction = funcGetEvtAction(pChave);
                // An event that is not meant to run is not an error: the method returns with no
                // message, no file and ActionDone unset.
                if (!varclsEvtAction.IsToExec)
                {
                    return varclsReturnFunc;
                }
                // The target path is worked out before dispatch, so it is computed even when the
                // event type then turns out to be unknown and nothing is written.
                string varPathPDFFile = funcGetFilePath(pclsFilial, pChave);

                // Each branch compares EvtType with the same flag passed to IsEqual. The strings
                // must match the types funcGetEvtAction produces; any other type reaches the final
                // else.
                if (clsFunction.IsEqual(varclsEvtAction.EvtType, "Cancel", true))
                {
                    varclsReturnFunc = await funcGetReportEvtCancelAsync(pChave, varclsEvtAction, pclsDoc);
                }
                else if (clsFunction.IsEqual(varclsEvtAction.EvtType, "CCe", true))
                {
                    varclsReturnFunc = await funcGetReportEvtCCeAsync(pclsFilial, pChave, pclsDoc);
                }
                else if (clsFunction.IsEqual(varclsEvtAction.EvtType, "Suframa", true))
                {
                    varclsReturnFunc = await funcGetReportEvtSuframaAsync(pChave, pclsDoc);
                }
                else if (clsFunction.IsEqual(varclsEvtAction.EvtType, "NFeAverbConf", true))
                {
                    varclsReturnFunc = await funcGetReportEvtAverbAsync(pChave, pclsDoc);
                }
                else if (clsFunction.IsEqual(varclsEvtAction.EvtType, "NFeManDest", true))
                {
                    varclsReturnFunc = await funcGetReportManifDestAsync(pChave, varclsEvtAction, pclsDoc);
                }
                else
                {
                    // An unrecognised event type ends quietly with the empty result rather than an
                    // error message.
                    return varclsReturnFunc;
                }
                // Builder failures are passed up unchanged, so the caller sees the builder's own
                // messages and no PDF is attempted.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // "Object" is the key under which every builder stores its prepared Report;
                // renaming it on either side breaks this lookup.
                Report varreport = varclsReturnFunc.GetObject<Report>("Object");
                PDFExport varPdfExport = new PDFExport();
                varPdfExport.ShowProgress = false;
                // The report was already prepared by the builder, so Export only renders the pages
                // into the file at the computed path.
                varreport.Export(varPdfExport, varPathPDFFile);
                // The report is disposed here because this method owns it once the PDF is written;
                // nothing else in this path keeps a reference.
                varreport.Dispose();

                // Callers read the written file's location from the FILEPATH value and check
                // ActionDone to see that a PDF was produced.
                varclsReturnFunc.AddValue(new clsValue("FILEPATH", varPathPDFFile));
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                // Any failure in this method, including in the export itself, is recorded as an
                // error message with the exception attached and code "9999".
                string pMsg = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pMsg, ex));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Same event resolution and dispatch as funcGenerateAsync, but no file is written and the
        /// report is not disposed. The caller receives the prepared Report and must dispose it.
        /// </summary>
        public async Task<clsReturn> funcGetReportAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsFunction.funcSetThreadCulture();
                clsEvtAction varclsEvtAction = funcGetEvtAction(pChave);
                if (!varclsEvtAction.IsToExec)
                {
                    return varclsReturnFunc;
                }
               
                if (clsFunction.IsEqual(varclsEvtAction.EvtType, "Cancel", true))
                {
                    varclsReturnFunc = await funcGetReportEvtCancelAsync(pChave, varclsEvtAction, pclsDoc);
                }
                else if (clsFunction.IsEqual(varclsEvtAction.EvtType, "CCe", true))
                {
                    varclsReturnFunc = await funcGetReportEvtCCeAsync(pclsFilial, pChave, pclsDoc);
                }
                else if (clsFunction.IsEqual(varclsEvtAction.EvtType, "Suframa", true))
                {
                    varclsReturnFunc = await funcGetReportEvtSuframaAsync(pChave, pclsDoc);
                }
                else if (clsFunction.IsEqual(varclsEvtAction.EvtType, "NFeAverbConf", true))
                {
                    varclsReturnFunc = await funcGetReportEvtAverbAsync(pChave, pclsDoc);
                }
                else if (clsFunction.IsEqual(varclsEvtAction.EvtType, "NFeManDest", true))
                {
                    varclsReturnFunc = await funcGetReportManifDestAsync(pChave, varclsEvtAction, pclsDoc);
                }
                else
                {
                    return varclsReturnFunc;
                }
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                Report pReport = varclsReturnFunc.GetObject<Report>("Object");
                // Re-adds the builder's report under "Object" to the same result it came from; how
                // a repeated key is handled is up to clsReturn.AddValue.
                varclsReturnFunc.AddValue(new clsValue("Object", pReport));
            }
            catch (Exception ex)
            {
                string pMsg = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pMsg, ex));
            }
            return varclsReturnFunc;
        }

        #endregion

        #region Funções Locais

        /// <summary>
        /// Correction-letter report needs two XML files: the NFe itself, whose key funcGetDFeKey
        /// derives from the event key, and the event XML stored under the event key. Both must
        /// exist and deserialize before the template is filled.
        /// </summary>
        private async Task<clsReturn> funcGetReportEvtCCeAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Passed to the template's "desenvolvedor" parameter.
                string varDesenvolvedor = "https://www.vendor.example";
                string varDocKey = clsFunction.funcGetDFeKey(pChave);
                // funcGetBinaryFileAsync gives a local path, and the file's existence is checked
                // here because the path alone does not prove it exists.
                string varXmlPathDocDFe = await _XmlObject.funcGetBinaryFileAsync(pclsFilial, varDocKey, pclsDoc, "XML");
                if (!File.Exists(varXmlPathDocDFe))
                {
                    string pMsg0 = "XML não encontrado para gerar o PDF. Arquivo : " + varXmlPathDocDFe;
                    varclsReturnFunc.AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pMsg0));
                    return varclsReturnFunc;
                }
                string varXmlPathDocEvt = await _XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, pclsDoc, "XML");
                if (!File.Exists(varXmlPathDocEvt))
                {
                    string pMsg0 = "XML não encontrado para gerar o PDF. Arquivo : " + varXmlPathDocEvt;
                    varclsReturnFunc.AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pMsg0));
                    return varclsReturnFunc;
                }

                // GetDoc signals a failed deserialization with null, which is reported as an error
                // before any report work starts.
                nfeProc varNFeProc = GetDoc<nfeProc>(varXmlPathDocDFe);
                if (varNFeProc == null)
                {
                    string pMsg0 = "Não foi possível deserializar o XML do documento. Arquivo : " + varXmlPathDocDFe;
                    varclsReturnFunc.AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pMsg0));
                    return varclsReturnFunc;
                }

                procEventoNFe varProcEvtNFe = GetDoc<procEventoNFe>(varXmlPathDocEvt);
                if (varProcEvtNFe == null)
                {
                    string pMsg0 = "Não foi possível deserializar o XML do evento. Arquivo : " + varXmlPathDocEvt;
                    varclsReturnFunc.AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pMsg0));
                    return varclsReturnFunc;
                }

                // ShowProgress is a process-wide FastReport setting, so turning it off here also
                // affects other reports prepared at the same time.
                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                Report varreport = new FastReport.Report();
                bool varResult = false;
                bool varRetry = false;
                // At most two attempts. The first uses the objects already read; if it throws, the
                // exception is recorded, varRetry is set and the loop runs once more with both
                // XMLs read again. A second failure records that exception and ends the loop.
                while (!varResult)
                {
                    try
                    {
                        // Clears messages from the previous attempt, so a retry that succeeds
                        // returns without the first exception. When both attempts fail, only the
                        // last exception is left.
                        varclsReturnFunc.Clear();
                        if (varRetry)
                        {
                            // On retry both documents are deserialized again through GetDoc with
                            // true as the second argument, unlike the first reads.
                            varNFeProc = GetDoc<nfeProc>(varXmlPathDocDFe, true);
                            varProcEvtNFe = GetDoc<procEventoNFe>(varXmlPathDocEvt, true);
                        }
                        // A fresh Report per attempt, so a template half-loaded by a failed
                        // attempt is not reused.
                        varreport = new FastReport.Report();
                        // The template is an embedded resource loaded from memory, so no report
                        // file is read from disk.
                        MemoryStream varmemoryStream = new MemoryStream(srv.fiscal.io.Properties.Resources.DocRepNFeEvtCCe);
                        varreport.Load(varmemoryStream);
                        // The names "NFe" and "procEventoNFe" must match the data sources in the
                        // template. The 20 is the maximum nesting depth FastReport walks into the
                        // object's properties.
                        varreport.RegisterData(new nfeProc[] { varNFeProc }, "NFe", 20);

                        varreport.RegisterData(new procEventoNFe[] { varProcEvtNFe }, "procEventoNFe", 20);
                        // Registered data sources must be enabled, or the template bands bound to
                        // them print nothing.
                        varreport.GetDataSource("NFe").Enabled = true;
                        varreport.GetDataSource("procEventoNFe").Enabled = true;
                       
                        varreport.SetParameterValue("desenvolvedor", varDesenvolvedor);
                        varreport.Prepare();
                        varResult = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        varclsReturnFunc.AddException(ex);
                        if (varRetry)
                        {
                            varResult = true;
                            break;
                        }
                        varRetry = true;
                    }

                }
                // The report is stored even after two failed attempts, next to the recorded
                // exception. Whether callers then see HasError depends on what AddException does
                // in clsReturn.
                varclsReturnFunc.AddValue(new clsValue("Object", varreport));
            }
            catch (Exception ex)
            {
                string pMsg = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pMsg, ex));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Suframa report. It is built from the document row and its Suframa events, not from the
        /// event XML, plus partner data taken from the document and its NFe XML.
        /// </summary>
        private async Task<clsReturn> funcGetReportEvtSuframaAsync(string pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsFunction.funcSetThreadCulture();
                clsDFeCodes varclsDFeCodes = new clsDFeCodes();
                clsDataDoc varclsDataDoc = new clsDataDoc();
                clsDataEvent varclsDataEvt = new clsDataEvent();
                string varDocKey = clsFunction.funcGetDFeKey(pChave);
                Document varclsDoc = pclsDoc;
                // A caller may pass the document it already holds; when it is null, the document
                // is loaded by the key derived from the event key.
                if (varclsDoc == null)
                {
                    varclsDoc = await varclsDataDoc.funcGetItemByChaveAsync(varDocKey);
                }
                List<Event> varclsEvents = await varclsDataEvt.funcGetListByChaveAsync(varDocKey);

                // funcCopy fills a DocRepEvtSuframa, which derives from Document, with the
                // document's data, so the template sees document fields and report extras
                // together.
                var varDocRepSuframa = varclsDataDoc.funcCopy<Document, DocRepEvtSuframa>(varclsDoc);
                // Only events that clsDFeCodes classifies as Suframa types are kept. If none
                // qualify, the list is empty rather than null.
                varDocRepSuframa.Events = varclsEvents.Where(r => varclsDFeCodes.IsEventSuframa(r.tpEvento)).ToList();
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial);
                // Defaults to an empty nfeProc so the partner lookups still get an object when the
                // XML file does not exist.
                nfeProc varNFeProc = new nfeProc();
                string varXmlPath = await _XmlObject.funcGetBinaryFileAsync(varclsFilial, varclsDoc.Chave, varclsDoc, "XML");
                if (File.Exists(varXmlPath))
                {
                    varNFeProc = GetDoc<nfeProc>(varXmlPath);
                }
                // Partners are resolved from both the document row and the NFe XML.
                varDocRepSuframa.EmitPartner = await clsSrvGeral.funcGetNFePartnerEmitAsync(varclsDoc, varNFeProc);
                varDocRepSuframa.DestinPartner = await clsSrvGeral.funcGetNFePartnerDestinAsync(varclsDoc, varNFeProc);

                //..Assign sales status based on features that user has
                clsFeatureService varclsFeatureService = new clsFeatureService();
                var varFilter = clsFeatureService.consFilterByLogistic;
                clsFeatureService.strSalesData varstrSalesData = await varclsFeatureService.funcGetSalesDataAsync(varFilter);

                // Only when the sales feature type contains "LOCK" does the product list go into
                // SalesStatus, with null turned into ""; in every other case SalesStatus is empty.
                if (clsFunction.Contains(varstrSalesData.FeatType, "LOCK"))
                {
                    varDocRepSuframa.SalesStatus = varstrSalesData.ProductList ?? "";
                }
                else
                {
                    varDocRepSuframa.SalesStatus = string.Empty;
                }

                Report varreport = new FastReport.Report();
                MemoryStream varmemoryStream = new MemoryStream(srv.fiscal.io.Properties.Resources.DocRepEvtSuframa);
                varreport.Load(varmemoryStream);
                // Nesting depth 3 here, unlike 20 in the other builders, limits how deep
                // FastReport walks the model's nested properties for this template.
                varreport.RegisterData(new DocRepEvtSuframa[] { varDocRepSuframa }, "DocRepEvtSuframa", 3);
                varreport.GetDataSource("DocRepEvtSuframa").Enabled = true;
                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                varreport.Prepare();
                varclsReturnFunc.AddValue(new clsValue("Object", varreport));
            }
            catch (Exception ex)
            {
                string pMsg = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pMsg, ex));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Export averbação report: each document item is paired with its 790700 events, and their
        /// quantities are summed into qtdeAverbada before the template is filled.
        /// </summary>
        private async Task<clsReturn> funcGetReportEvtAverbAsync(string pChave, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsDataDoc varclsDataDoc = new clsDataDoc();
                string varDocKey = clsFunction.funcGetDFeKey(pChave);
                Document varclsDoc = pclsDoc;
                if (varclsDoc == null)
                {
                    varclsDoc = await varclsDataDoc.funcGetItemByChaveAsync(varDocKey);
                }
                // Items and 790700 events are both loaded by the document key, not the event key.
                List<DocItem> varclsDocItem = await new clsDataDocItem().funcGetListByChaveAsync(varDocKey);
                List<Event790700> varclsEvent790700 = await new clsDataEvent790700().funcGetListByChaveAsync(varDocKey);
                var varDocRepAverExpt = varclsDataDoc.funcCopy<Document, DocRepEvtAverExpt>(varclsDoc);
                varDocRepAverExpt.docItens = new List<DocRepEvtAverExptItem>();
                foreach (DocItem varItem in varclsDocItem)
                {
                    var varDocItem = varclsDataDoc.funcCopy<DocItem, DocRepEvtAverExptItem>(varItem);
                    // nItem values are compared as integers, so an event for item "01" matches
                    // item "1". An item with no matching events gets an empty list.
                    varDocItem.docEvents = varclsEvent790700.Where(r => clsFunction.funcConvStrToInt(r.nItem) == clsFunction.funcConvStrToInt(varDocItem.nItem)).ToList();
                    decimal varSum = 0;
                    foreach (var varItens in varDocItem.docEvents)
                    {
                        // With two matching events whose qItem reads as 10.5 and 4.5, varSum
                        // becomes 15.0. An item without events stays 0, which is stored as "0".
                        varSum += clsFunction.funcConvStrToDec(varItens.qItem);
                    }
                    // Stored as a string, so the thread culture decides the decimal separator the
                    // template prints.
                    varDocItem.qtdeAverbada = varSum.ToString();
                    varDocRepAverExpt.docItens.Add(varDocItem);
                }
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial);
                nfeProc varNFeProc = new nfeProc();
                string varXmlPath = await _XmlObject.funcGetBinaryFileAsync(varclsFilial, varclsDoc.Chave, varclsDoc, "XML");
                if (File.Exists(varXmlPath))
                {
                    varNFeProc = GetDoc<nfeProc>(varXmlPath);
                }
                varDocRepAverExpt.EmitPartner = await clsSrvGeral.funcGetNFePartnerEmitAsync(varclsDoc, varNFeProc);
                varDocRepAverExpt.DestinPartner = await clsSrvGeral.funcGetNFePartnerDestinAsync(varclsDoc, varNFeProc);

                //..Assign sales status based on features that user has
                clsFeatureService varclsFeatureService = new clsFeatureService();
                // Uses the feature filter for the averbação report, where the Suframa builder uses
                // the logistics filter; the LOCK rule below is the same.
                var varFilter = clsFeatureService.consReportDocNFeAverConf;
                clsFeatureService.strSalesData varstrSalesData = await varclsFeatureService.funcGetSalesDataAsync(varFilter);

                if (clsFunction.Contains(varstrSalesData.FeatType, "LOCK"))
                {
                    varDocRepAverExpt.SalesStatus = varstrSalesData.ProductList ?? "";
                }
                else
                {
                    varDocRepAverExpt.SalesStatus = string.Empty;
                }


                Report varreport = new FastReport.Report();
                MemoryStream varmemoryStream = new MemoryStream(srv.fiscal.io.Properties.Resources.DocRepEvtAverExpt);
                varreport.Load(varmemoryStream);
                varreport.RegisterData(new DocRepEvtAverExpt[] { varDocRepAverExpt }, "DocRepEvtAverExpt", 20);
                varreport.GetDataSource("DocRepEvtAverExpt").Enabled = true;
                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                varreport.Prepare();
                varclsReturnFunc.AddValue(new clsValue("Object", varreport));
            }
            catch (Exception ex)
            {
                string pMsg = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pMsg, ex));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Recipient manifestation report built around one event, chosen by the document key
        /// together with the event code and sequence from the resolved action.
        /// </summary>
        private async Task<clsReturn> funcGetReportManifDestAsync(string pChave, clsEvtAction pclsEvtAction, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsDataDoc varclsDataDoc = new clsDataDoc();
                string varDocKey = clsFunction.funcGetDFeKey(pChave);
                Document varclsDoc = pclsDoc;
                if (varclsDoc == null)
                {
                    varclsDoc = await varclsDataDoc.funcGetItemByChaveAsync(varDocKey);
                }
                Event varclsDocEvent = await new clsDataEvent().funcGetItemByKeyAsync(varDocKey, pclsEvtAction.EvtCode, pclsEvtAction.EvtSeqc);
                // tpAmb on the loaded event is overwritten with its description, so the template
                // prints text instead of the code.
                varclsDocEvent.tpAmb = _clsDFeCodes.GetTpAmbDesc(varclsDocEvent.tpAmb);
                // The action's description becomes the report title, and the whole document is
                // exposed as DocumentItens.
                var varDocReport = new DocRepNFeEvtMan { MainTitle = pclsEvtAction.EvtDesc, DocEvent = varclsDocEvent, DocumentItens = varclsDoc };

                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial);
                nfeProc varNFeProc = new nfeProc();
                string varXmlPath = await _XmlObject.funcGetBinaryFileAsync(varclsFilial, varclsDoc.Chave, varclsDoc, "XML");
                if (File.Exists(varXmlPath))
                {
                    varNFeProc = GetDoc<nfeProc>(varXmlPath);
                }
                varDocReport.EmitPartner = await clsSrvGeral.funcGetNFePartnerEmitAsync(varclsDoc, varNFeProc);
                varDocReport.DestinPartner = await clsSrvGeral.funcGetNFePartnerDestinAsync(varclsDoc, varNFeProc);

                Report varreport = new FastReport.Report();
                MemoryStream varmemoryStream = new MemoryStream(srv.fiscal.io.Properties.Resources.DocRepNFeEvtMan);
                varreport.Load(varmemoryStream);
                varreport.RegisterData(new DocRepNFeEvtMan[] { varDocReport }, "DocRepNFeEvtMan", 20);
                varreport.GetDataSource("DocRepNFeEvtMan").Enabled = true;
                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                varreport.Prepare();
                varclsReturnFunc.AddValue(new clsValue("Object", varreport));
            }
            catch (Exception ex)
            {
                string pMsg = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pMsg, ex));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Cancellation report. It uses the same model as the manifestation report but a separate
        /// template and data-source name.
        /// </summary>
        private async Task<clsReturn> funcGetReportEvtCancelAsync(string pChave, clsEvtAction pclsEvtAction, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsDataDoc varclsDataDoc = new clsDataDoc();
                string varDocKey = clsFunction.funcGetDFeKey(pChave);
                Document varclsDoc = pclsDoc;
                if (varclsDoc == null)
                {
                    varclsDoc = await varclsDataDoc.funcGetItemByChaveAsync(varDocKey);
                }

                Event varclsDocEvent = await new clsDataEvent().funcGetItemByKeyAsync(varDocKey, pclsEvtAction.EvtCode, pclsEvtAction.EvtSeqc);
                varclsDocEvent.tpAmb = _clsDFeCodes.GetTpAmbDesc(varclsDocEvent.tpAmb);
                var varDocReport = new DocRepNFeEvtMan { MainTitle = pclsEvtAction.EvtDesc, DocEvent = varclsDocEvent, DocumentItens = varclsDoc };
                // Unlike the other builders, this one passes false as a second argument both here
                // and to GetDoc below.
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                nfeProc varNFeProc = new nfeProc();
                string varXmlPath = await _XmlObject.funcGetBinaryFileAsync(varclsFilial, varclsDoc.Chave, varclsDoc, "XML");
                if (File.Exists(varXmlPath))
                {
                    varNFeProc = GetDoc<nfeProc>(varXmlPath,false);
                }
                varDocReport.EmitPartner = await clsSrvGeral.funcGetNFePartnerEmitAsync(varclsDoc, varNFeProc);
                varDocReport.DestinPartner = await clsSrvGeral.funcGetNFePartnerDestinAsync(varclsDoc, varNFeProc);

                Report varreport = new FastReport.Report();
                MemoryStream varmemoryStream = new MemoryStream(srv.fiscal.io.Properties.Resources.DocRepNFeEvtCanc);
                varreport.Load(varmemoryStream);
                // Registered under "DocRepNFeEvtCanc", the name the cancellation template binds
                // to, even though the object is a DocRepNFeEvtMan.
                varreport.RegisterData(new DocRepNFeEvtMan[] { varDocReport }, "DocRepNFeEvtCanc", 20);
                varreport.GetDataSource("DocRepNFeEvtCanc").Enabled = true;
               
                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                varreport.Prepare();
                varclsReturnFunc.AddValue(new clsValue("Object", varreport));
            }
            catch (Exception ex)
            {
                string pMsg = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pMsg, ex));
            }
            return varclsReturnFunc;
        }

        #endregion
        /// <summary>
        /// Model for manifestation and cancellation reports. DateOfPrint is filled when the
        /// instance is created, in local time as dd/MM/yyyy HH:mm:ss. Neither builder sets
        /// SalesStatus, so it stays empty for these reports.
        /// </summary>
        public class DocRepNFeEvtMan
        {
            public Document DocumentItens { get; set; }
            public Event DocEvent { get; set; }
            public Partner EmitPartner { get; set; }
            public Partner DestinPartner { get; set; }
            public string MainTitle { get; set; }
            public string DeveloperName { get; set; } = "https://www.vendor.example";
            public string DateOfPrint { get; set; } = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            public string SalesStatus { get; set; } = string.Empty;
        }

        /// <summary>
        /// Derives from Document so funcCopy can fill the inherited fields from the stored
        /// document; Events holds only the Suframa events.
        /// </summary>
        public class DocRepEvtSuframa: Document
        {
            public List<Event> Events { get; set; }
            public Partner EmitPartner { get; set; }
            public Partner DestinPartner { get; set; }
            public string DeveloperName { get; set; } = "https://www.vendor.example";
            public string DateOfPrint { get; set; } = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            public string SalesStatus { get; set; } = string.Empty;
        }

        /// <summary>
        /// Derives from Document so funcCopy can fill it; docItens is replaced with a new list
        /// before items are added.
        /// </summary>
        public class DocRepEvtAverExpt : Document
        {
            public List<DocRepEvtAverExptItem> docItens { get; set; }
            public Partner EmitPartner { get; set; }
            public Partner DestinPartner { get; set; }
            public string DeveloperName { get; set; } = "https://www.vendor.example";
            public string DateOfPrint { get; set; } = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            public string SalesStatus { get; set; } = string.Empty;
        }

        /// <summary>
        /// One item row of the averbação report. qtdeAverbada is the string form of the summed
        /// qItem of the events in docEvents.
        /// </summary>
        public class DocRepEvtAverExptItem: DocItem
        {
            public string qtdeAverbada { get; set; }
            public List<Event790700> docEvents { get; set; }
        }
    }
}
