/*
 * Sends a document's XML file to the endpoint in consApiService. funcPostFileAsync skips
 * distribution files and unknown filiais, then loads the document record by the filial and a key
 * taken from the file name. It builds a clsModelSend and posts it with a bearer token cached in a
 * static field. The JSON reply is parsed into clsModelRet, whose messages become success or error
 * messages. An HTTP failure or an error reply clears the cached token so the next call fetches a
 * new one through clsQuestorTokenService.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.Integration.ApiWeb
{
    public class clsQuestorService : clsAbsApiWeb
    {
        /// <summary>
        /// Cached token shared by every instance and request; it is cleared when a post fails, so
        /// the next post obtains a new token.
        /// </summary>
        private static clsSrvQuestorModel _clsSrvQuestorModel = null;
        private const string consApiService = "https://syn.questor.com.br/api/v2/docfiscal/inserir";

        public string funcGetApiUrl()
        { return consApiService; }

        //---------------------------------------------------------------------
        public async Task<clsReturn> funcPostFileAsync(Channel pclsChannel, string pFileType, string pFilial, string pFileSource)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //-> Validar se arquivo existe
                if (!File.Exists(pFileSource))
                {
                    clsMessage varclsMessageErr = new clsMessage("E", "9999", $"Arquivo não encontrado. {pFileSource}");
                    varclsReturnFunc.AddMessage(varclsMessageErr);
                    return varclsReturnFunc;
                }

                // A path containing "_DFeDist" ends the call below with an empty result: no error
                // and no message.
                var varFileSource = clsFunction.funcGetValue(pFileSource, "");

                //-> Rejeitar arquivo de distribuição
                if (varFileSource.Contains("_DFeDist"))
                { return varclsReturnFunc; }

                //-> Validar se filial existe
                var varclsFilial = await clsSrvGeral.funcGetFilialAsync(pFilial, false);
                // An unknown filial also returns an empty result without an error.
                if (varclsFilial == null)
                { return varclsReturnFunc; }

                //-> Localizar o método referente o tipo do arquivo
                var varFileName = Path.GetFileNameWithoutExtension(varFileSource);
                // The document key is extracted from the file name and the model from that key;
                // both come from clsFunction.
                var varDocKey = clsFunction.funcGetDFeKey(varFileName);
                var varDocModel = clsFunction.funcGetDFeModel(varDocKey);

                //-> Obter o documento
                clsDataDoc varclsDataDoc = new clsDataDoc();
                var varclsDoc = await varclsDataDoc.funcGetItemByKeyAsync(pFilial, varDocKey);
                // A missing document record is an error, and the result returns before the file is
                // read.
                if (varclsDoc == null)
                { varclsReturnFunc.AddError($"Documento não encontrado. {pFilial}/{varDocKey}"); }

                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                //-> Carregar conteúdo do arquivo
                var varFileContent = File.ReadAllText(varFileSource);

                //-> Criar token Questor
                if (_clsSrvQuestorModel == null)
                {
                    // Runs only when no token is cached; otherwise varclsReturnFunc still holds the
                    // fresh result, so the HasError check below passes.
                    clsQuestorTokenService varclsQuestorSrv = new clsQuestorTokenService();
                    varclsReturnFunc = await varclsQuestorSrv.funcGetAsync();
                    // Cached in the static field, so later calls in any instance reuse this token
                    // until a failure clears it.
                    _clsSrvQuestorModel = varclsReturnFunc.GetObject<clsSrvQuestorModel>("Object");
                }

                // Also covers a token call that succeeded but returned no "Object".
                if (_clsSrvQuestorModel == null)
                { varclsReturnFunc.AddError("Token do Questor não obtido (v1/questor/token do Fiscal.io)."); }

                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                //-> Carregar objeto de envio
                var varEntSaida = string.Empty;
                // An empty Emitida gives entradaSaidaEnum 0; any other value gives 1.
                if (clsFunction.IsEmpty(varclsDoc.Emitida))
                { varEntSaida = "0"; }
                else
                { varEntSaida = "1"; }

                // DtEmi is used when present, otherwise DtAut; the chosen date is sent as
                // dd/MM/yyyy.
                var varDate = clsFunction.funcGetValue(varclsDoc.DtEmi, "");
                if (clsFunction.IsEmpty(varDate))
                { varDate = clsFunction.funcGetValue(varclsDoc.DtAut, ""); }
                varDate = clsFunction.funcGetDate(varDate).ToString("dd/MM/yyyy");

                clsModelSend varDocSend = new clsModelSend();
                varDocSend.cnpjCliente = varclsDoc.Filial;
                varDocSend.dataDocumento = varDate;
                varDocSend.entradaSaidaEnum = clsFunction.funcConvStrToInt(varEntSaida);
                // The model string from the key is converted with funcConvStrToInt into
                // tipoDocFiscal.
                varDocSend.tipoDocFiscal = clsFunction.funcConvStrToInt(varDocModel);
                // Only the channel's Questor_Ident is sent as permission, and the single XML text
                // as the list of XMLs.
                varDocSend.permissao = new List<string>() { pclsChannel.Questor_Ident };
                varDocSend.xmls = new List<string>() { varFileContent };

                //-> Pegar o valor
                var varTokenQuestor = _clsSrvQuestorModel.Token;
                var varAuthList = await _clsDataHttpHeader.funcGetDictByChannelAsync(pclsChannel.ID);

                // The cached token goes as the bearer token, with the channel's configured headers
                // added.
                varclsReturnFunc = await this.funcApiPostAsync(consApiService, varDocSend, varAuthList, varTokenQuestor);

                // An HTTP or transport failure clears the token, so the next call requests a new
                // one.
                if (varclsReturnFunc.HasError)
                { _clsSrvQuestorModel = null; return varclsReturnFunc; }

                //-> Posicionar o conteudo do response
                var varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

                var varObjJson = await this.funcGetResponseContentAsync(varHttpResponse, true);

                // A reply that is not valid JSON gives null, and the post result is returned
                // without "Request" or "Response" values.
                clsModelRet varRetSendFile = this.funcGetObject<clsModelRet>(varObjJson);
                if (varRetSendFile == null) { return varclsReturnFunc; }

                // A JSON null for message would otherwise make the loop below throw.
                if (varRetSendFile.message == null)
                { varRetSendFile.message = new List<string>(); }

                // On success, the reply's data goes into the message text.
                if (varRetSendFile.success)
                { varclsReturnFunc.AddMessage(new clsMessage("S", "9999", $"{varRetSendFile.data}")); }

                // Each message becomes "S" when success is true and an error otherwise. A failed
                // reply with no messages adds no error, so the call continues as if it had
                // succeeded.
                foreach (var varclsItem in varRetSendFile.message)
                {
                    if (varRetSendFile.success)
                    { varclsReturnFunc.AddMessage(new clsMessage("S", "9999", varclsItem)); }
                    else
                    { varclsReturnFunc.AddError("9999", varclsItem); }
                }

                // Two error messages from a failed reply, for example, end the call here and clear
                // the cached token.
                if (varclsReturnFunc.HasError)
                { _clsSrvQuestorModel = null; return varclsReturnFunc; }

                // The request and raw reply are returned for the caller to log or inspect.
                varclsReturnFunc.AddValue(new clsValue("Request", varDocSend));
                varclsReturnFunc.AddValue(new clsValue("Response", varObjJson));
            }
            catch (Exception ex)
            {
                // An exception becomes an "E" message but does not clear the cached token.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }

        //---------------------------------------------------------------------
        private T funcGetObject<T>(string pObjJson)
        {
            // Any deserialization exception gives default(T), which is null for the reply class.
            try
            {
                var varObjJson = JsonConvert.DeserializeObject<T>(pObjJson);
                return varObjJson;
            }
            catch (Exception)
            { return default; }
        }

        /// <summary>
        /// Reads the extra HTTP headers configured for each channel.
        /// </summary>
        private clsDataChannelHttpHeader _clsDataHttpHeader = new clsDataChannelHttpHeader();

        //---------------------------------------------------------------------
        private class clsModelSend
        {
            /// <summary>
            /// Newtonsoft writes these property names unchanged, so they are the exact JSON keys of
            /// the request body.
            /// </summary>
            public string cnpjCliente { get; set; }
            public int entradaSaidaEnum { get; set; }
            public int tipoDocFiscal { get; set; }
            public string dataDocumento { get; set; }
            public List<string> permissao { get; set; }
            public List<string> xmls { get; set; }
        }

        private class clsModelRet
        {
            public bool success { get; set; }
            /// <summary>
            /// A public field, which Newtonsoft also fills; it starts empty but a JSON null sets it
            /// to null.
            /// </summary>
            public List<string> message = new List<string>();
            public object data { get; set; }
        }

        private class clsModelRetItem
        { public long docFiscalId { get; set; } }

    }
}
