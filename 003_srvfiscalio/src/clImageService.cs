/*
 * Sends image requests through the inherited funcApiPostAsync and returns the decoded JSON reply
 * inside a clsReturn under the key "Object". Both methods follow the same steps: build the route
 * from consApiService, post the model as the body, stop on HasError, read the body of the
 * "HttpResponse" object and deserialize it with Json.NET. Any exception becomes an error message
 * with code 9999 instead of propagating to the caller.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;
using plugin.fiscal.io;
using Newtonsoft.Json;

namespace srv.fiscal.io
{
    public class ImageGetModel
    {
        /// <summary>
        /// The Required attributes only take effect when a DataAnnotations validator runs; the
        /// methods below post the object exactly as given.
        /// </summary>
        [Required]
        public string imaType { get; set; }

        [Required]
        public string CntId { get; set; }

        [Required]
        public string InsId { get; set; }

        [Required]
        public string imaImage { get; set; }

        public string imaWbsUrl { get; set; }
        public string imaWbsKey { get; set; }
        public string imaBatchId { get; set; }
        public string imaTotCont { get; set; }
        public string imaText { get; set; }

        /// <summary>
        /// The only non-string member, so it reads as 0 when a reply leaves it out.
        /// </summary>
        public int imaCount { get; set; }

        public string imaLstLose { get; set; }
    }

    public class ImagePostModel
    {
        [Required]
        public string imaType { get; set; }

        [Required]
        public string imaImage { get; set; }

        [Required]
        public string imaText { get; set; }
    }

    public class clsImageService : clsFiscalApi
    {

        const string consApiService = "v1/image";

        public async Task<clsReturn> funcPostAsync(ImagePostModel pObject)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                string varUrlPath = consApiService + "/post";

                // The call's own clsReturn replaces the empty one, so its messages reach the
                // caller. A later exception adds its 9999 message onto that same object.
                varclsReturnFunc = await funcApiPostAsync(varUrlPath, pObject);
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                // The cast requires the "HttpResponse" value to be an HttpResponseMessage; any
                // other type throws and ends in the catch below.
                var varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varResult = await funcGetResponseContentAsync(varResponse, true);

                var varImageGetResult = JsonConvert.DeserializeObject<ImagePostModel>(varResult);

                varclsReturnFunc.AddValue(new clsValue("Object", varImageGetResult));
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", erro.Message, erro, ""));
            }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcGetAsync(ImageGetModel pObject)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                string varUrlPath = consApiService + "/get";

                // The "get" route is also called with POST, sending the whole ImageGetModel as the
                // request body.
                varclsReturnFunc = await funcApiPostAsync(varUrlPath, pObject);
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                var varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varResult = await funcGetResponseContentAsync(varResponse, true);

                // The reply is read back into ImageGetModel, the same type that was sent.
                var varImageGetResult = JsonConvert.DeserializeObject<ImageGetModel>(varResult);

                varclsReturnFunc.AddValue(new clsValue("Object", varImageGetResult));
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", erro.Message, erro, ""));
            }

            return varclsReturnFunc;
        }
    }
}
