/*
 * Issues a fiscal event for a stored document and returns the resulting event record.
 * funcExecuteAsync checks the company and the document, builds or reuses an Event, and runs the
 * handler that clsDocEventFactory picks for the document's model. Two retries follow checks in
 * clsSrvGeral. One re-runs with tpEvento changed to "610110", and the other re-runs with a server
 * date passed as the first argument. After a run without errors, the stored event is read back and
 * returned as JSON under "Object".
 */
namespace srv.fiscal.io.Integration.ApiServer
{
    using data.fiscal.io;
    using Newtonsoft.Json;
    using System.Threading.Tasks;
    using util.fiscal.io;

    public class clsRequestPostEvtItem : clsAbsRequestEngine, intApiRequestData
    {
        private clsDataDoc varclsDataDoc = new clsDataDoc();
        private clsDataFilial varclsDataFilial = new clsDataFilial();
        private clsDataEvent varclsDataEvent = new clsDataEvent();
        private clsDFeCodes varclsDFeCodes = new clsDFeCodes();

        public clsRequestPostEvtItem(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, string pHttpRouter)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
            this.varHttpRouter = clsFunction.funcGetValue(pHttpRouter, "").ToUpper();
        }

        public async Task<clsReturn> funcExecuteAsync(string pParameter, string pRequest)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // One factory instance per call; the handler is rebuilt from it for the first run and
            // for each retry.
            clsDocEventFactory varclsFactory = new clsDocEventFactory();

            try
            {
                clsApiPostEvtItemModel varclsObject;
                try
                {
                    varclsObject = JsonConvert.DeserializeObject<clsApiPostEvtItemModel>(pRequest);
                }
                catch (System.Exception ex)
                {
                    clsMessage olclsMessageFunc = new clsMessage("E", "INVALID", "Conteúdo inválido.", ex, "");
                    varclsReturnFunc.AddMessage(olclsMessageFunc);

                    return varclsReturnFunc;
                }

                // The filial is looked up first, so an unknown company gives "Empresa não
                // encontrada" before the document is checked.
                FilialView varclsFilial = await varclsDataFilial.funcGetItemByKeyAsync(varclsObject.Company, false);
                if (varclsFilial == null)
                {
                    clsMessage olclsMessageFunc = new clsMessage("E", "NOTFOUND", "Empresa não encontrada.", null, "");
                    varclsReturnFunc.AddMessage(olclsMessageFunc);

                    return varclsReturnFunc;
                }

                Document varclsDocument = await varclsDataDoc.funcGetItemByKeyAsync(varclsObject.Company, varclsObject.DocKey);
                if (varclsDocument == null)
                {
                    clsMessage olclsMessageFunc = new clsMessage("E", "NOTFOUND", "Documento não encontrado.", null, "");
                    varclsReturnFunc.AddMessage(olclsMessageFunc);
                    return varclsReturnFunc;
                }

                clsEventTemplate varclsTemplate = new clsEventTemplate();

                string varEvtCode = clsFunction.funcGetValue(varclsObject.EvtCode, "");
                Event varclsEvent;
                // These three codes always get a fresh event from the template and skip both the
                // stored-event lookup and the cancellation-status check below.
                if (varEvtCode.Equals("949494")
                    || varEvtCode.Equals("848484")
                    || varEvtCode.Equals("747474"))
                {
                    varclsEvent = await varclsTemplate.GetAsync(varclsFilial, varclsDocument.Chave, varEvtCode, "API");
                }
                else
                {
                    //Evento que já existe no BD
                    varclsEvent = await new clsDataEvent().funcGetItemByChaveTpEventoAsync(varclsDocument.Chave, varEvtCode);
                    // A stored event is reused only while its Protc is empty; a missing one, or
                    // one that already has a Protc, is replaced by a new event from the template.
                    if ((varclsEvent == null) || (!clsFunction.IsEmpty(varclsEvent.Protc)))
                    {
                        varclsEvent = await varclsTemplate.GetAsync(varclsFilial, varclsDocument.Chave, varEvtCode, "API");
                    }

                    string varErrMessage = string.Empty;
                    // The status check runs after the event is chosen. Any of the listed Canceled
                    // values returns a warning with code 9999 and nothing is sent, e.g. Canceled
                    // "D" gives the "denegado" message.
                    if (clsFunction.IsEqual(varclsDocument.Canceled, "X", "C", false))
                    {
                        varErrMessage = "Documento já se encontra cancelado na SEFAZ";
                    }
                    else if (clsFunction.IsEqual(varclsDocument.Canceled, "D"))
                    {
                        varErrMessage = "Documento já se encontra denegado na SEFAZ";
                    }
                    else if (clsFunction.IsEqual(varclsDocument.Canceled, "I"))
                    {
                        varErrMessage = "Documento já se encontra inutilizado na SEFAZ";
                    }
                    else if (clsFunction.IsEqual(varclsDocument.Canceled, "R"))
                    {
                        varErrMessage = "Documento já se encontra rejeitado na SEFAZ";
                    }

                    if (!clsFunction.IsEmpty(varErrMessage))
                    {
                        clsMessage olclsMessageFunc = new clsMessage("W", "9999", varErrMessage, null, "");
                        varclsReturnFunc.AddMessage(olclsMessageFunc);

                        return varclsReturnFunc;
                    }
                }

                // Reason is copied into xJust only for codes IsEventReject accepts; for other
                // codes a posted Reason is ignored.
                if(varclsDFeCodes.IsEventReject(varEvtCode))
                {
                    varclsEvent.xJust = varclsObject.Reason;
                }

                // The handler is chosen by the document's Model; a null result is reported as
                // INVALID.
                intDocEvent varclsDocEvent = varclsFactory.funcGetClass(varclsDocument.Model, varclsFilial, varclsEvent, "");
                if (varclsDocEvent == null)
                {
                    clsMessage olclsMessageFunc = new clsMessage("E", "INVALID", "Conteúdo inválido.", null, "");
                    varclsReturnFunc.AddMessage(olclsMessageFunc);
                    return varclsReturnFunc;
                }

                varclsReturnFunc = await varclsDocEvent.funcExecuteAsync("", "");

                if (clsSrvGeral.funcIsWarningPrestServ(varclsReturnFunc))
                {
                    varclsReturnFunc = new clsReturn();
                    // The change to tpEvento stays on varclsEvent, so the date retry and the final
                    // lookup below also use "610110".
                    varclsEvent.tpEvento = "610110";
                    varclsDocEvent = varclsFactory.funcGetClass(varclsDocument.Model, varclsFilial, varclsEvent, "");
                    varclsReturnFunc = await varclsDocEvent.funcExecuteAsync("", "");
                }

                // This check looks at the latest result, so it can follow the tpEvento retry; the
                // server date goes in as the first argument of funcExecuteAsync, where the earlier
                // runs passed "".
                if (clsSrvGeral.funcIsIncorrectDate(varclsReturnFunc))
                {
                    varclsReturnFunc = new clsReturn();
                    varclsDocEvent = varclsFactory.funcGetClass(varclsDocument.Model, varclsFilial, varclsEvent, "");
                    string position = await clsSrvGeral.funcGetServerDateAsync();
                    varclsReturnFunc = await varclsDocEvent.funcExecuteAsync(position, "");
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                Event varclsEventResp = null;
                // Status-query and download events are read back by Chave, tpEvento and
                // nSeqEvento; every other type by Chave and tpEvento only.
                if (varclsDFeCodes.IsEvtStatusQuery(varclsEvent.tpEvento))
                {
                    varclsEventResp = await varclsDataEvent.funcGetItemByKeyAsync(varclsEvent.Chave, varclsEvent.tpEvento, varclsEvent.nSeqEvento);
                }
                else if (varclsDFeCodes.IsEvtDownload(varclsEvent.tpEvento))
                {
                    varclsEventResp = await varclsDataEvent.funcGetItemByKeyAsync(varclsEvent.Chave, varclsEvent.tpEvento, varclsEvent.nSeqEvento);
                }
                else
                {
                    varclsEventResp = await varclsDataEvent.funcGetItemByChaveTpEventoAsync(varclsEvent.Chave, varclsEvent.tpEvento);
                }

                // If no stored event is found, varclsEventResp is null and Newtonsoft writes the
                // string "null".
                string varDocJson = JsonConvert.SerializeObject(varclsEventResp);
                // The JSON is added to the execution result itself, not to a fresh clsReturn.
                varclsReturnFunc.AddValue(new clsValue("Object", varDocJson), true);
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }
    }

    public class clsApiPostEvtItemModel
    {
        public string Company { get; set; }
        public string DocKey { get; set; }
        public string EvtCode { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Socket is not read by this handler.
        /// </summary>
        public string Socket { get; set; }

        public clsApiPostEvtItemModel()
        { }
    }
}
