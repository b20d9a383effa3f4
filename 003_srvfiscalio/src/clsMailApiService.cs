/*
 * Calls the v1/Email routes. One sends a message as a multipart form that holds the attached files
 * plus the MailApiModel as JSON. The other checks an address and returns the parsed
 * ContactStatusModel. Both return the clsReturn from the base-class request, with the parsed reply
 * stored under "Object" when the request succeeds.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsMailApiService : clsFiscalApi
    {
        private const string consApiService = "v1/Email";

        /// <summary>
        /// Paths that do not exist are skipped without notice, so an empty list, or one where no
        /// file exists, still sends the mail with no attachments. Each existing file is opened
        /// read-only with FileShare.Read and added under the form name "file" in quotes; the JSON
        /// part is named MailApiModel. A null pFileList throws and is reported as message 9999.
        /// </summary>
        public async Task<clsReturn> funcPostEmailAsync(MailApiModel pMailObject, List<string> pFileList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            MultipartFormDataContent varContentToPost = null;

            try
            {
                //Configura o conteudo da requisição
                varContentToPost = new MultipartFormDataContent();
                foreach (var varItem in pFileList)
                {
                    if (File.Exists(varItem))
                    {
                        var varFileInfo = new FileInfo(varItem);
                        var varStream = System.IO.File.Open(varItem, FileMode.Open, FileAccess.Read, FileShare.Read);
                        varContentToPost.Add(new StreamContent(varStream), "\"file\"", varFileInfo.Name);
                    }
                }

                var varJason = new StringContent(JsonConvert.SerializeObject(pMailObject),
                                       Encoding.UTF8, "application/json");
                varContentToPost.Add(varJason, "MailApiModel");

                //Executa a requisição
                string varService = consApiService;
                varclsReturnFunc = await funcApiPostAsync(varService, varContentToPost);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                //Recuperar a resposta
                var varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varContentResponse = await funcGetResponseContentAsync(varResponse, true);
                var varResult = JsonConvert.DeserializeObject<MailApiModel>(varContentResponse);
                varclsReturnFunc.AddValue(new clsValue("Object", varResult));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }
            finally
            {
                // Disposing the multipart content also disposes the parts added to it and the file
                // streams inside them, on success, on an early return and after an exception.
                varContentToPost?.Dispose();
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// The address is placed directly into the path as v1/Email/check/{pEmail}. Unlike the
        /// contact and device lookups, there is no NOTFOUND check before the reply is deserialized.
        /// </summary>
        public async Task<clsReturn> funcIsValidAsync(string pEmail)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varService = consApiService + "/check" + "/" + pEmail;
                varclsReturnFunc = await funcApiGetAsync(varService);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                var varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varRetorno = JsonConvert
                    .DeserializeObject<ContactStatusModel>(await funcGetResponseContentAsync(varResponse, true));
                varclsReturnFunc.AddValue(new clsValue("Object", varRetorno));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }
    }
    /// <summary>
    /// Serialized as the JSON form part of the send request, and also the type the send reply is
    /// read into; this code never sets maiResult.
    /// </summary>
    public class MailApiModel
    {
        public string maiMailFrom { set; get; }
        public string maiNameFrom { set; get; }
        public string maiMailTo { set; get; }
        public string maiMailCc { set; get; }
        public string maiReplyTo { set; get; }
        public string maiSubject { set; get; }
        public string maiTextBody { set; get; }
        public string maiHtmlBody { set; get; }
        public string maiResult { set; get; }
    }
}
