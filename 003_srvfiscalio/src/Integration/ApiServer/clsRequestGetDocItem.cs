/*
 * Returns everything stored for one document key as a single JSON object. funcExecuteAsync runs
 * three list queries with the same parameter, for documents, their items and their events. It
 * packs the three lists into clsApiGetDocItemModel under the "Object" value. A key counts as not
 * found only when both the document and event lists are empty.
 */
namespace srv.fiscal.io.Integration.ApiServer
{
    using data.fiscal.io;
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using util.fiscal.io;

    public class clsRequestGetDocItem : clsAbsRequestEngine, intApiRequestData
    {
        private clsDataDoc varclsDataDoc = new clsDataDoc();
        private clsDataDocItem varclsDataDocItem = new clsDataDocItem();
        private clsDataEvent varclsDataEvent = new clsDataEvent();

        public clsRequestGetDocItem(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, string pHttpRouter)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
            this.varHttpRouter = clsFunction.funcGetValue(pHttpRouter, "").ToUpper();
        }

        public async Task<clsReturn> funcExecuteAsync(string pParameter, string pRequest)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varParameter = funcGetParameter(pParameter);
                // The three lookups run one after another, each awaited before the next, all keyed
                // by the same derived parameter.
                List<Document> varclsDocList = await varclsDataDoc.funcGetListByChaveAsync(varParameter);
                List<DocItem> varclsItemList = await varclsDataDocItem.funcGetListByChaveAsync(varParameter);
                List<Event> varclsEventItemList = await varclsDataEvent.funcGetListByChaveAsync(varParameter);

                // Items alone don't count: a key with events but no document row is still
                // returned, with an empty DocList.
                if ((varclsDocList.Count <= 0) && (varclsEventItemList.Count <= 0))
                {
                    clsMessage olclsMessageFunc = new clsMessage("E", "NOTFOUND", "Documento não encontrado.", null, "");
                    varclsReturnFunc.AddMessage(olclsMessageFunc);

                    return varclsReturnFunc;
                }

                clsApiGetDocItemModel varclsApiGetDocItemModel = new clsApiGetDocItemModel()
                {
                    DocList = varclsDocList,
                    ItemList = varclsItemList,
                    EventList = varclsEventItemList
                };

                // Lists are serialized as loaded, e.g. one document, three items and no events
                // yields DocList with 1, ItemList with 3 and EventList with 0 entries.
                string varDocJson = JsonConvert.SerializeObject(varclsApiGetDocItemModel);
                varclsReturnFunc.AddValue(new clsValue("Object", varDocJson));
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }
    }

    public class clsApiGetDocItemModel
    {
        public List<Document> DocList { get; set; }
        public List<DocItem> ItemList { get; set; }
        public List<Event> EventList { get; set; }

        public clsApiGetDocItemModel()
        { }
    }
}
