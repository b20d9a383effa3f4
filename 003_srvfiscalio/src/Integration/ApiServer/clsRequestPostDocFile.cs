/*
 * Accepts a posted fiscal XML document and saves it. funcExecuteAsync deserializes the JSON body,
 * decompresses the XML from GzipXml or ObjGzip and parses it. clsXmlFactory then picks the handler
 * for that XML, and the handler's funcSaveXmlObjAsync does the saving. On success the saved object
 * comes back serialized as JSON under "Object", while bad JSON or an unhandled XML yields an
 * "INVALID" message.
 */
namespace srv.fiscal.io.Integration.ApiServer
{
    using data.fiscal.io;
    using Newtonsoft.Json;
    using System.Threading.Tasks;
    using util.fiscal.io;

    public class clsRequestPostDocFile : clsAbsRequestEngine, intApiRequestData
    {
        public clsRequestPostDocFile(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, string pHttpRouter)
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
                clsApiPostDocItemModel varclsObject = null;
                try
                {
                    // Only malformed JSON lands in this catch and is reported as INVALID with the
                    // exception attached; JSON with unknown or missing fields still deserializes.
                    varclsObject = JsonConvert.DeserializeObject<clsApiPostDocItemModel>(pRequest);
                }
                catch (System.Exception ex)
                {
                    clsMessage olclsMessageFunc = new clsMessage("E", "INVALID", "Conteúdo inválido.", ex, "");
                    varclsReturnFunc.AddMessage(olclsMessageFunc);

                    return varclsReturnFunc;
                }

                // GzipXml (or ObjGzip, as the program's own web-API and socket senders post it) is
                // expected to hold compressed XML text; a null model or bad payload throws here and
                // is reported with code 9999.
                string varXmlContent = clsCompress.funcUnzipText(clsFunction.IsEmpty(varclsObject.GzipXml) ? varclsObject.ObjGzip : varclsObject.GzipXml);
                System.Xml.XmlDocument varXmlDocument = clsXmlHandler.funcGetStr(varXmlContent);

                clsXmlFactory varclsXmlFactory = new clsXmlFactory();
                // A null handler from the factory is reported as INVALID rather than as an
                // exception.
                intXmlObject olintXmlObject = await varclsXmlFactory.funcGetClassAsync(this.varclsConfig, varXmlDocument, false);
                if (olintXmlObject == null)
                {
                    clsMessage olclsMessageFunc = new clsMessage("E", "INVALID", "Conteúdo inválido.", null, "");
                    varclsReturnFunc.AddMessage(olclsMessageFunc);
                    return varclsReturnFunc;
                }

                // No filial is passed, and the source label "Api Web" and the channel come from
                // this request; the save result is later read back with GetObject("Object").
                clsXmlObjOption option = new clsXmlObjOption()
                {
                    ParFilial = null,
                    ParXmlObject = varXmlDocument,
                    ParDFeSource = "Api Web",
                    ParRetObject = true,
                    ParXmlJurVal = true,
                    ParChannel = this.varclsChannel
                };

                varclsReturnFunc = await olintXmlObject.funcSaveXmlObjAsync(option);
                if (varclsReturnFunc.HasError)
                {
                    // Save errors are passed through unchanged, with no JSON added.
                    return varclsReturnFunc;
                }

                // The object is serialized before Clear runs on the same clsReturn it is read
                // from; the JSON string is then added as the "Object" value.
                string varClassJson = JsonConvert.SerializeObject(varclsReturnFunc.GetObject("Object"));
                varclsReturnFunc.Clear();
                varclsReturnFunc.AddValue(new clsValue("Object", varClassJson));
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }
    }

    public class clsApiPostDocItemModel
    {
        /// <summary>
        /// GzipXml takes precedence; ObjGzip is used only when GzipXml is empty. Socket is not read
        /// by this handler.
        /// </summary>
        public string GzipXml { get; set; }
        public string ObjGzip { get; set; }
        public string Socket { get; set; }

        public clsApiPostDocItemModel()
        { }
    }
}
