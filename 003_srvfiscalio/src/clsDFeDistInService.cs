/*
 * Calls the v1/dfedistin endpoints of the inherited API client to list documents from an NSU
 * point, register a scan instance, and disable scanning. The installation and contact IDs come
 * from the stored configuration. When a required ID is empty, a method returns its clsReturn
 * without calling the service. funcGetListAsync forces a web data sync and repeats the request
 * while the service reports the contact as not in sync. It then turns the gzip payload into an
 * XmlDocument and copies the service's messages into the result.
 */
using System;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsDFeDistInService : clsFiscalApi
    {
        //--------------------------------------------------------------------------------------------
        // Classe para gerenciar chamadas de metodos da API sem a necessidade do cliente final (chamador)
        //--------------------------------------------------------------------------------------------

        private const string consApiService = "v1/dfedistin";
        private data.fiscal.io.clsDataParameter varclsDataParameter = new data.fiscal.io.clsDataParameter();

        //--------------------------------------------------------------------------------------------
        public async Task<util.fiscal.io.clsReturn> funcGetListAsync(string pFilial, string pDocType, long pNsuPoint)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                #region "Verificar se validação ou transmigração estão desabilitadas por CNPJ sem retorno de mensagem"
                // Any message from the enabled check, not only an error, ends the call before the
                // configuration is read.
                varclsReturnFunc = clsSrvGeral.funcConnectToSefazIsEnabled();
                if (varclsReturnFunc.HasMessage()) return varclsReturnFunc;
                #endregion

                data.fiscal.io.clsDataConfig varclsDataConfig = new data.fiscal.io.clsDataConfig();

                var varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync("", true);
                // A missing InstallId or ContactId returns the enabled-check result, which holds
                // no message, so callers get an empty result instead of an error.
                if (clsFunction.IsEmpty(varclsConfig.InstallId)) return varclsReturnFunc;

                if (clsFunction.IsEmpty(varclsConfig.ContactId)) return varclsReturnFunc;

                bool varExitLoop = false;
                int varCounter = 0;

                while (!varExitLoop)
                {
                    varCounter = varCounter + 1;

                    // Example: filial 0001, type NFe and NSU point 120 give
                    // v1/dfedistin/list/{InstallId}/{ContactId}/0001/NFe/120.
                    string varUrlEndPoint = $"{consApiService}/list/{varclsConfig.InstallId}/{varclsConfig.ContactId}/{pFilial}/{pDocType}/{pNsuPoint}";
                    varclsReturnFunc = await funcApiGetAsync(varUrlEndPoint);

                    #region "Tratar erro de regra sync contact que indica que deve ser forçado o sync webdata"
                    // On a not-in-sync error, the web data for pFilial is synced and the request
                    // repeated. Attempts 1 and 2 continue and attempt 3 stops, so at most three
                    // requests and three syncs run and the third error is returned.
                    if (varclsReturnFunc.HasError && clsFunction.funcIsNotSyncWithApi(varclsReturnFunc))
                    {
                        await clsSrvGeral.funcSyncWebDataAsync(pFilial, true);

                        if (varCounter <= 2)
                            continue;
                        else
                        {
                            varExitLoop = true;
                            break;
                        }
                    }
                    #endregion

                    #region "Sair do loop pois nao deu erro"
                    // Any other outcome, whether success or a different error, ends the loop after
                    // one pass.
                    varExitLoop = true;
                    break;
                    #endregion
                }

                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                var varHttpResponse = varclsReturnFunc.GetObject<System.Net.Http.HttpResponseMessage>("HttpResponse");
                // A null deserialization returns the call result unchanged, with no messages from
                // the body.
                var varclsReturn = JsonConvert.DeserializeObject<SrvScanInDataModel>(await funcGetResponseContentAsync(varHttpResponse));

                if (varclsReturn == null) return varclsReturnFunc;
                if (varclsReturn.MessageList == null) varclsReturn.MessageList = new System.Collections.Generic.List<clsMessage>();
                
                #region "Carregar as mensagens em ordem FILO"
                // The result is cleared before the service's messages are copied in, in the order
                // the list holds them.
                varclsReturnFunc.Clear();

                foreach (clsMessage varclsMessage in varclsReturn.MessageList)
                {
                    // Message 656 gets the DFE-SCAN-INTERVAL user help attached; the other
                    // messages are added unchanged.
                    if (clsFunction.IsEqual(varclsMessage.Number, "656"))
                        varclsMessage.funcSetUserHelp("DFE-SCAN-INTERVAL");

                    varclsReturnFunc.AddMessage(varclsMessage);
                }
                #endregion

                #region "Descomprimir e passar para XmlDocument"
                string varDecomp = clsCompress.funcUnzipText(varclsReturn.Gzip);
                // An empty decompressed payload returns the messages alone, without a
                // "DocResponse" value.
                if (clsFunction.IsEmpty(varDecomp)) return varclsReturnFunc;

                XmlDocument varDocResponse = clsXmlHandler.funcGetStr(varDecomp);
                #endregion

                #region "Adicionar retorno ao objeto de função"
                varclsReturnFunc.AddValue(new clsValue("DocResponse", varDocResponse));
                #endregion
            }
            catch (Exception ex)
            {
                // An exception becomes an E message numbered 9999 that carries the exception,
                // rather than an AddException entry.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------------------------------
        public async Task<util.fiscal.io.clsReturn> funcPostScanInstAsync(SrvScanInstModel pclsModel)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                data.fiscal.io.clsDataConfig varclsDataConfig = new data.fiscal.io.clsDataConfig();

                var varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync("", true);
                // Only InstallId is required here; unlike the list and disable calls, ContactId is
                // not checked.
                if (clsFunction.IsEmpty(varclsConfig.InstallId)) return varclsReturnFunc;

                // This literal equals consApiService followed by /scaninst.
                string varEndPoint = "v1/dfedistin/scaninst";

                varclsReturnFunc = await funcApiPostAsync(varEndPoint, pclsModel);
                if (varclsReturnFunc.HasError) return varclsReturnFunc;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------------------------------
        public async Task<util.fiscal.io.clsReturn> funcDisableAsync(string pDocType = "")
        {
            clsReturn varclsReturnFunc = new clsReturn();
            string varUrlEndPoint = string.Empty;

            try
            {
                await varclsDataParameter.funcGetAsync("DFeScanChannel", true, true, false);

                data.fiscal.io.clsDataConfig varclsDataConfig = new data.fiscal.io.clsDataConfig();

                var varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync("", true);
                if (clsFunction.IsEmpty(varclsConfig.InstallId)) return varclsReturnFunc;
                if (clsFunction.IsEmpty(varclsConfig.ContactId)) return varclsReturnFunc;

                // An empty pDocType gives v1/dfedistin/disable/{InstallId}/{ContactId}. A type
                // such as NFe is appended as one more path segment.
                if (clsFunction.IsEmpty(pDocType))
                    varUrlEndPoint = $"{consApiService}/disable/{varclsConfig.InstallId}/{varclsConfig.ContactId}";
                else
                    varUrlEndPoint = $"{consApiService}/disable/{varclsConfig.InstallId}/{varclsConfig.ContactId}/{pDocType}";

                varclsReturnFunc = await funcApiGetAsync(varUrlEndPoint);
                if (varclsReturnFunc.HasError) return varclsReturnFunc;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }
    }
}
