/*
 * Returns the events stored for a document key, optionally filtered by event type, as JSON under
 * EventList. The parameter after "/EVENT/" is split on '/': one part queries by key, two parts by
 * key and type, and any other count is rejected as invalid.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.Integration.ApiServer
{
    public class clsRequestGetEvtItem : clsAbsRequestEngine, intApiRequestData
    {
        private clsDataDoc varclsDataDoc = new clsDataDoc();
        private clsDataEvent varclsDataEvent = new clsDataEvent();

        public clsRequestGetEvtItem(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, string pHttpRouter)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;

            this.varHttpRouter = pHttpRouter;

            this.varHttpRouter = clsFunction.funcGetValue(this.varHttpRouter, "").ToUpper();
        }

        public async Task<clsReturn> funcExecuteAsync(string pParameter, string pRequest)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // funcGetParameter upper-cases the parameter, so the key and the type reach the
                // data layer in upper case.
                var varDocParameter = funcGetParameter(pParameter);
                // Example: "/EVENT/ABC/110111" leaves "ABC/110111", which splits into
                // ["ABC","110111"]. An empty parameter still yields one empty part, and a trailing
                // slash yields an empty type.
                var varDocParamSplit = varDocParameter.Split('/');

                if (varDocParamSplit.Length != 1 && varDocParamSplit.Length != 2)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "INVALID", "Parâmetro(s) inválido(s).", null));
                    return varclsReturnFunc;
                }

                List<Event> varListEvent = new List<Event>();

                if (varDocParamSplit.Length == 1)
                {
                    varListEvent = await this.varclsDataEvent.funcGetListByChaveAsync(varDocParamSplit[0]);
                }
                else
                {
                    varListEvent = await this.varclsDataEvent.funcGetListByChaveTpEventoAsync(varDocParamSplit[0], varDocParamSplit[1]);
                }
                
                // An empty list from either query is reported as not found.
                if (varListEvent.Count <= 0)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "NOTFOUND", "Evento não encontrado.", null));
                    return varclsReturnFunc;
                }

                // The list is serialized inside a clsApiGetDocItemModel with only EventList
                // assigned.
                string varJson = JsonConvert.SerializeObject(new clsApiGetDocItemModel { EventList = varListEvent });

                varclsReturnFunc.AddValue(new clsValue("Object", varJson));
            }
            catch (Exception ex)
            {
                // Data-layer exceptions come back as a 9999 message rather than escaping to the
                // server loop.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }
    }

    public class clsApiGetEvtItemModel
    {
        public List<Event> EventList { get; set; }
    }
}
