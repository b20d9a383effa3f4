/*
 * Sends a local file to a channel's outbound HTTP address. funcPostFileAsync checks that the file
 * exists, derives an object key from the file name and compresses the content to a string. It
 * wraps the result with the filial and file type in a clsApiDocSender and posts it through the
 * inherited funcApiPostAsync with the channel's header list. The response body is read, the
 * response disposed, and the body returned as the "Object" value. Text files are read through
 * funcGetFileContentAsync, which retries a failed read a few times before giving up.
 */
using util.fiscal.io;
using System;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;
using data.fiscal.io;

namespace srv.fiscal.io.Integration.ApiWeb
{
    public class clsWebApiClient : clsAbsApiWeb
    {
        //---------------------------------------------------------------------
        public async Task<clsReturn> funcPostFileAsync(data.fiscal.io.Channel pclsChannel, string pFileType, string pFilial, string pFileSource)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //-> Validar se arquivo existe
                if (!File.Exists(pFileSource))
                {
                    // A missing file yields an error message and no request is sent.
                    clsMessage varclsMessageErr = new clsMessage("E", "9999", $"Arquivo não encontrado. {pFileSource}");
                    varclsReturnFunc.AddMessage(varclsMessageErr);
                    return varclsReturnFunc;
                }
                //-> Obter a chave do arquivo
                string varObjKey = Path.GetFileNameWithoutExtension(pFileSource);
                varObjKey = clsFunction.funcGetValue(varObjKey, "");
                // The suffix is removed before the remaining underscores, so "ABC_1_DFeDist"
                // becomes "ABC_1" and then "ABC1".
                varObjKey = varObjKey.Replace("_DFeDist", "").Replace("_", "");

                //-> Carregar conteúdo do arquivo
                var varObjGzip = string.Empty;
                // PDFs are compressed from the file itself; any other type is read as UTF-8 text
                // with retries and compressed from that text.
                if (clsFunction.IsEqual(pFileType, "PDF", true))
                { varObjGzip = clsCompress.funcZipFileToString(pFileSource); }
                else
                { varObjGzip = clsCompress.funcZipTextToString(await this.funcGetFileContentAsync(pFileSource)); }

                // An empty compressed string ends the call with an error before any HTTP request
                // is made.
                if (clsFunction.IsEmpty(varObjGzip))
                {
                    clsMessage varclsMessageErr = new clsMessage("E", "9999", $"GZip sem conteúdo. {pFileSource}");
                    varclsReturnFunc.AddMessage(varclsMessageErr);
                    return varclsReturnFunc;
                }

                var varclsObject = new srv.fiscal.io.Integration.ApiServer.ApiModelSender.clsApiDocSender()
                {
                    Company = pFilial,
                    ObjType = pFileType,
                    ObjKey = varObjKey,
                    ObjGzip = varObjGzip
                };

                // Extra headers configured for this channel, added to the client by
                // funcGetHttpClientAsync.
                var varAuthList = await _clsDataHttpHeader.funcGetDictByChannelAsync(pclsChannel.ID);

                varclsReturnFunc = await this.funcApiPostAsync(pclsChannel.HttpSrvOut_Address, varclsObject, varAuthList);

                // On failure the post result is returned as is, without an "Object" value.
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                //-> Posicionar o conteudo do response
                var varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

                // Reads the body and disposes the response, so the response in the result must not
                // be read again.
                var varObjJson = await this.funcGetResponseContentAsync(varHttpResponse, true);

                varclsReturnFunc.AddValue(new clsValue("Object", varObjJson));
            }
            catch (Exception ex)
            { varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex)); }

            return varclsReturnFunc;
        }

        //---------------------------------------------------------------------
        private async Task<string> funcGetFileContentAsync(string pFileSource)
        {
            // Tries to read the file up to six times. Each failed attempt up to the fifth waits
            // one second; a sixth failure rethrows the exception to the caller.
            var varFileContent = string.Empty;

            bool varExitLoop = false;
            int varCounter = 0;

            while (!varExitLoop)
            {
                varCounter += 1;
                try
                {
                    // FileShare.Read lets other readers share the file, but opening fails while
                    // another handle has it open for writing; that failure is what the retry loop
                    // absorbs.
                    using (FileStream varFileStream = new FileStream(pFileSource, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read))
                    {
                        using (StreamReader varStreamReader = new StreamReader(varFileStream, Encoding.UTF8))
                        {
                            //-> Posicionar o stream no inicio somente para leitura
                            varFileContent = await varStreamReader.ReadToEndAsync();                            
                        }
                    }

                    varExitLoop = true;
                    break;
                }
                catch
                {
                    // varCounter counts attempts: failures 1 to 5 wait and retry, so the throw
                    // comes on the sixth failure, after about five seconds of waiting.
                    if (varCounter > 5)
                    { varExitLoop = true; throw; }
                    else
                    { await Task.Delay(TimeSpan.FromSeconds(1)); }
                }
            }

            return varFileContent;
        }

        //---------------------------------------------------------------------
        private clsDataChannelHttpHeader _clsDataHttpHeader = new clsDataChannelHttpHeader();
    }
}
