/*
 * Runs the HTTP front end of the API. funcStartServerAsync starts one process-wide HttpListener on
 * the channel's port, but only on the machine named in the channel, and a background thread then
 * accepts requests one at a time. Each request goes to clsApiRequestFactory with its upper-cased
 * method and URL, and the chosen handler runs with that URL and the body. Its clsReturn becomes
 * either a 200 with the handler's JSON or a 400 carrying the serialized return.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.Integration.ApiServer
{
    public class clsWebApiServer
    {
        /// <summary>
        /// Label passed to every trace call to tag these log lines.
        /// </summary>
        private const string CONST_TIPOINTEGRACAO = "Integração via Api Web";

        /// <summary>
        /// Static, so every instance shares one listener; a second start while it is listening does
        /// nothing.
        /// </summary>
        private static HttpListener varHttpServer;

        private Thread varThreadList;

        protected Configuration varclsConfig;
        protected clsTraceService varclsTracer;
        protected Channel varclsChannel;

        private clsApiRequestFactory varRequestFactory = new clsApiRequestFactory();

        public async Task<clsReturn> funcStartServerAsync(clsTraceService pclsTracer, Channel pclsChannel)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Config is read once here and handed to every handler the factory creates.
                this.varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
                this.varclsTracer = pclsTracer;
                this.varclsChannel = pclsChannel;

                // The listener only starts when HttpSrvIn_IPAddress holds this machine's name; on
                // other machines the call returns an empty return with no error.
                if (!clsFunction.funcGetValue(this.varclsChannel.HttpSrvIn_IPAddress, "").Equals(System.Environment.MachineName))
                {
                    return varclsReturnFunc;
                }


                // A listener that exists but has stopped is replaced by a new one.
                if (varHttpServer != null)
                {
                    if (varHttpServer.IsListening)
                    {
                        return varclsReturnFunc;
                    }
                }

                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Iniciando Fiscal.io Http Server", "funcStartServerAsync");

                varHttpServer = new HttpListener();
                // One prefix for every host name on the configured port; the loop below only logs
                // it.
                varHttpServer.Prefixes.Add("http://*:" + this.varclsChannel.HttpSrvIn_Port + "/");

                foreach (string varListPrefixes in varHttpServer.Prefixes)
                {
                    this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Prefixo : " + varListPrefixes, "funcStartServerAsync");
                }

                varHttpServer.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
                // With this set, failed writes to a client that has gone away do not throw from
                // the output stream.
                varHttpServer.IgnoreWriteExceptions = true;

                varHttpServer.Start();

                // A background thread does not keep the process alive after the foreground threads
                // end.
                varThreadList = new Thread(funcStartListener) { IsBackground = true };
                varThreadList.Start();

                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Fiscal.io Http Server iniciado com sucesso.", "funcStartServerAsync");
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
                this.varclsTracer.funcTrace(NLog.LogLevel.Error, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcStartServerAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Loops forever; each pass waits for one request to be accepted before asking for the
        /// next.
        /// </summary>
        private void funcStartListener(object s)
        {
            while (true)
            {
                funcProcessRequest();
            }
        }

        private void funcProcessRequest()
        {
            IAsyncResult result = varHttpServer.BeginGetContext(new AsyncCallback(funcListenerCallback), varHttpServer);
            // Blocks until the pending accept completes, so only one BeginGetContext is
            // outstanding at a time.
            result.AsyncWaitHandle.WaitOne();
        }

        // Trata cada requisição do HTTP
        private void funcListenerCallback(IAsyncResult pAsyncResult)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //Monta requisição e o streaming de resposta
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Inicio de Http Request", "funcListenerCallback");

                //Convertendo para Http
                HttpListenerContext context = varHttpServer.EndGetContext(pAsyncResult);

                // prepara a estrutura de resposta à requisição
                HttpListenerResponse response = context.Response;

                // escreve Content-Type na resposta, pq estou trabalhando com json então esse é o tipo
                response.ContentType = "application/json; charset=utf-8";

                //e o encoding padrão para application/json é utf-8
                response.ContentEncoding = Encoding.UTF8;

                //processa a requisição e retorna a resposta.
                varclsReturnFunc = funcProcessDataAsync(context).Result;

                // prepara o conteúdo da resposta colocando em um formato legível que nesse caso é um json
                string varContentResponse = string.Empty;

                // A response counts as a success only when there is no error and an "Object" value
                // is present. Otherwise the whole clsReturn is serialized as the body, with status
                // 400 and its first error, or first message, as the status text.
                if (varclsReturnFunc.HasError || !varclsReturnFunc.HasValue("Object"))
                {
                    varContentResponse = JsonConvert.SerializeObject(varclsReturnFunc);
                    
                    response.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                    response.StatusDescription = varclsReturnFunc.FirstErrorMessage() ?? varclsReturnFunc.FirstMessage();
                }
                else
                {
                    // The handler's value is already JSON and is sent unchanged.
                    varContentResponse = varclsReturnFunc.GetValue("Object");

                    response.StatusCode = (int)System.Net.HttpStatusCode.OK;
                    response.StatusDescription = "OK";
                }

                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Http Response Content " + varContentResponse, "funcListenerCallback");

                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(varContentResponse);

                // The length comes from the UTF-8 bytes, not the string length, so accented text
                // gets the right Content-Length; for example, "ç" is one character but 2 bytes.
                response.ContentLength64 = buffer.Length;

                // Escreve a resposta na stream de saída
                System.IO.Stream output = response.OutputStream;
                output.Write(buffer, 0, buffer.Length);

                // fecha stream
                output.Close();

                context.Response.Close();

                return;
            }
            catch (Exception ex)
            {
                // Errors are only logged; the finally block still logs the end of the request.
                this.varclsTracer.funcTrace(NLog.LogLevel.Error, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcListenerCallback");
                return;
            }
            finally
            {
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Fim de Http Request", "funcListenerCallback");
            }
        }

        private async Task<clsReturn> funcProcessDataAsync(HttpListenerContext pHttpContext)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //Busca o método da requisição. Método GET, POST, PUT, etc.
                string varHttpMethodRequest = clsFunction.funcGetValue(pHttpContext.Request.HttpMethod, "").ToUpper();
                // RawUrl includes any query string, and upper-casing it also upper-cases every
                // parameter the handlers extract.
                string varHttpRouterRequest = clsFunction.funcGetValue(pHttpContext.Request.RawUrl, "").ToUpper();

                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Http Request Method " + varHttpMethodRequest, "funcProcessDataAsync");
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Http Request Router " + varHttpRouterRequest, "funcProcessDataAsync");

                // Busca a classe de realiza os serviços com base no conteúdo recebido.
                var varRequestDef = this.varRequestFactory.funcGetClass(this.varclsConfig, this.varclsChannel, this.varclsTracer, varHttpMethodRequest, varHttpRouterRequest);

                // No matching route gives a 9999 message, which the callback turns into a 400.
                if (varRequestDef == null)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Solicitação e/ou conteúdo inválido.", null));
                    return varclsReturnFunc;
                }

                //Busca o conteúdo do que foi enviado no corpo de requisição do HTTP
                string varConteudoRequest = new System.IO.StreamReader(pHttpContext.Request.InputStream, pHttpContext.Request.ContentEncoding).ReadToEnd();

                // Certificate uploads carry a password, so their body is kept out of the log.
                string varConteudoLog = (varRequestDef is clsRequestPostCertItem) ? "[conteúdo omitido]" : varConteudoRequest;

                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Http Request Content " + varConteudoLog, "funcProcessDataAsync");

                //Executa o serviço conforme conteúdo . Retorna o retorno do serviço.
                varclsReturnFunc = await varRequestDef.funcExecuteAsync(varHttpRouterRequest, varConteudoRequest);
            }
            catch (Exception ex)
            {
                // Errors go back to the callback in the return, and the callback picks the status
                // from its contents.
                varclsReturnFunc.AddException(ex);
                this.varclsTracer.funcTrace(NLog.LogLevel.Error, this.varclsChannel, CONST_TIPOINTEGRACAO, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcProcessDataAsync");
            }


            return varclsReturnFunc;
        }
    }
}
