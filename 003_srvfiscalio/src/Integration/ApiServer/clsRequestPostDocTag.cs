/*
 * Sets or replaces the tag on a stored document. funcExecuteAsync deserializes Company, DocKey and
 * DocTag from the body and loads the document by company and key. It checks the tag code against
 * clsDataTag, writes the tag's Code onto the document and saves it. The updated document is
 * returned as JSON under "Object", and an unknown document or tag gives a NOTFOUND message with
 * nothing saved.
 */
namespace srv.fiscal.io.Integration.ApiServer
{
    using data.fiscal.io;
    using Newtonsoft.Json;
    using System.Threading.Tasks;
    using util.fiscal.io;

    public class clsRequestPostDocTag : clsAbsRequestEngine, intApiRequestData
    {
        private clsDataDoc varclsDataDoc = new clsDataDoc();
        private clsDataTag varclsDataTag = new clsDataTag();

        public clsRequestPostDocTag(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, string pHttpRouter)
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
                clsApiPostDocTagModel varclsObject;
                try
                {
                    varclsObject = JsonConvert.DeserializeObject<clsApiPostDocTagModel>(pRequest);
                }
                catch (System.Exception ex)
                {
                    clsMessage olclsMessageFunc = new clsMessage("E", "INVALID", "Conteúdo inválido.", ex, "");
                    varclsReturnFunc.AddMessage(olclsMessageFunc);

                    return varclsReturnFunc;
                }

                // A body that deserializes to a null model throws here and ends as error 9999.
                Document varclsDocument = await varclsDataDoc.funcGetItemByKeyAsync(varclsObject.Company, varclsObject.DocKey);
                if (varclsDocument == null)
                {
                    clsMessage olclsMessageFunc = new clsMessage("E", "NOTFOUND", "Documento não encontrado.", null, "");
                    varclsReturnFunc.AddMessage(olclsMessageFunc);
                    return varclsReturnFunc;
                }

                // The blank Tag is the fallback when DocTag is empty: the lookup is skipped and
                // the document's Tag is set from this unloaded Tag's Code, through funcGetValue
                // with "" as the fallback.
                Tag varclsTag = new Tag();
                if (!string.IsNullOrEmpty(varclsObject.DocTag))
                {
                    varclsTag = await this.varclsDataTag.funcGetItemByKeyAsync(varclsObject.DocTag);
                    if (varclsTag == null)
                    {
                        clsMessage olclsMessageFunc = new clsMessage("E", "NOTFOUND", "Etiqueta não encontrada.", null, "");
                        varclsReturnFunc.AddMessage(olclsMessageFunc);
                        return varclsReturnFunc;
                    }
                }

                // The stored value is the Code of the tag record that was loaded, not the DocTag
                // text as posted.
                varclsDocument.Tag = clsFunction.funcGetValue(varclsTag.Code, "");
                
                // Saving happens before serialization, so the JSON reflects the document as
                // written.
                await varclsDataDoc.funcUpdateAsync(varclsDocument);

                string varDocJson = JsonConvert.SerializeObject(varclsDocument);
                varclsReturnFunc.AddValue(new clsValue("Object", varDocJson));
            }
            catch (System.Exception ex) 
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }
    }

    public class clsApiPostDocTagModel 
    {
        public string Company { get; set; }
        public string DocKey { get; set; }
        public string DocTag { get; set; }
        /// <summary>
        /// Socket is not read by this handler.
        /// </summary>
        public string Socket { get; set; }

        public clsApiPostDocTagModel() {}
    }
}
