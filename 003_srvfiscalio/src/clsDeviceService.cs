/*
 * Registers the machine with the device routes of the fiscal API and keeps the id those routes
 * return in the local configuration. funcGetData turns a Configuration into a DeviceModel, taking
 * DevSerial from the configuration ID and the machine details from Environment. funcRecoveryAsync
 * walks all stored configurations, creates or updates each device, and writes the returned DevId
 * back to that configuration. funcSyncAsync handles only the configuration from
 * funcGetItemByKeyAsync("", true). It resolves the id by an id lookup and, when funcIsNewSerial
 * says so, by a serial lookup, and then funcSaveAsync posts or puts the device and records the id.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsDeviceService : clsFiscalApi
    {
        /// <summary>
        /// Instance shared by funcRecoveryAsync, funcSyncAsync and funcGetData; funcSaveAsync
        /// creates its own clsDataConfig instead.
        /// </summary>
        private clsDataConfig _clsDataConfig = new clsDataConfig();
        /// <summary>
        /// Base route: lookups append /id/{id} or /serial/{serial}, updates append /{id}, and a
        /// create posts to it bare.
        /// </summary>
        private const string consApiService = "v1/device/v2";

        /// <summary>
        /// Sends each configuration that has a UserEmail and at least one of DeviceId or InstallId.
        /// A missing DevId is first looked up by serial. The record is then POSTed when it still
        /// has no id, or when another configuration with a different ID holds the same DeviceId;
        /// otherwise it is PUT to /{DevId}. The first failed lookup or request returns at once, so
        /// later configurations are not sent and funcResetBuffer is not called.
        /// </summary>
        public async Task<clsReturn> funcRecoveryAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //Envia todos os computadores para processamento
                var varListConfig = await _clsDataConfig.funcGetListAsync();
                foreach (var varclsItem in varListConfig)
                {
                    //Valida possibilidade de envio
                    if (!clsFunction.IsEmpty(varclsItem.UserEmail)
                        && (!clsFunction.IsEmpty(varclsItem.DeviceId) || !clsFunction.IsEmpty(varclsItem.InstallId)))
                    {
                        var varDevice = funcGetData(varclsItem);
                        DeviceModel varRetorno = new DeviceModel();

                        //Localiza o id do computador pelo serial caso tenha apenas o serial
                        if (clsFunction.IsEmpty(varDevice.DevId))
                        {
                            // If the serial lookup finds nothing (NOTFOUND or no "Object"), an
                            // empty model is used instead, DevId stays empty, and the record is
                            // posted as new.
                            var varResultSerial = await funcGetAsync(string.Empty, varDevice.DevSerial);
                            if (varResultSerial.HasError)
                            {
                                return varResultSerial;
                            }
                            varRetorno = varResultSerial.GetObject<DeviceModel>("Object");
                            if (varRetorno == null)
                            {
                                varRetorno = new DeviceModel();
                            }
                            varDevice.DevId = varRetorno.DevId;
                        }

                        //Localiza um registro com id igual mas nome diferente
                        var varIsNew = clsFunction.IsEmpty(varDevice.DevId);
                        // The check runs only when this configuration already had a DeviceId of
                        // its own. Example: A and B both hold DeviceId 7. When A is processed, B
                        // matches (different ID, same DeviceId), so A is posted as new. If the
                        // service returns a different id, A's list entry takes it, and B is later
                        // updated under 7.
                        if (varListConfig.Any(r =>
                                !clsFunction.IsEqual(r.ID, varclsItem.ID)
                                && !clsFunction.IsEmpty(varclsItem.DeviceId)
                                && clsFunction.IsEqual(r.DeviceId, varclsItem.DeviceId)))
                        {
                            varDevice.DevId = String.Empty;
                            varIsNew = true;
                        }

                        //Define o serviços de persistencia
                        if (varIsNew)
                        {
                            varclsReturnFunc = await funcApiPostAsync(consApiService, varDevice);
                        }
                        else
                        {
                            string varService2Serial = consApiService + "/" + varDevice.DevId;
                            varclsReturnFunc = await funcApiPutAsync(varService2Serial, varDevice);
                        }
                        if (varclsReturnFunc.HasError)
                        {
                            return varclsReturnFunc;
                        }

                        //Recuperar a resposta
                        var varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

                        //Tratar a resposta persistida
                        var varContentResponse = await funcGetResponseContentAsync(varResponse, true);
                        varRetorno = JsonConvert.DeserializeObject<DeviceModel>(varContentResponse);
                        if (varRetorno == null)
                        {
                            varRetorno = new DeviceModel();
                        }
                        // If the reply carries no id, nothing is stored. Otherwise the id is
                        // written to the list item itself, which later duplicate checks in this
                        // loop read, and then saved.
                        if (!clsFunction.IsEmpty(varRetorno.DevId))
                        {
                            varclsItem.DeviceId = varRetorno.DevId;
                            await _clsDataConfig.funcUpdateAsync(varclsItem);
                        }
                    }
                }
                // Reached only after every qualifying configuration was sent without an error
                // return or an exception.
                _clsDataConfig.funcResetBuffer(false);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Works on the current machine's configuration. With a stored DevId, the record is first
        /// fetched by id. If funcIsNewSerial, given the local serial and the fetched one, returns
        /// true, the id is dropped and the record is looked up by serial instead. Any id found by
        /// the last lookup replaces DevId, and funcSaveAsync then creates or updates the device.
        /// </summary>
        public async Task<clsReturn> funcSyncAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //Localiza o Computador
                var varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                var varDevice = funcGetData(varclsConfig);

                //Localiza o registro na API pelo Id
                clsReturn varclsReturnLocal = new clsReturn();
                if (!clsFunction.IsEmpty(varDevice.DevId))
                {
                    varclsReturnLocal = await funcGetAsync(varDevice.DevId, string.Empty);
                }
                // On a lookup error the lookup result is returned, so the failure is passed
                // to the caller.
                if (varclsReturnLocal.HasError)
                {
                    return varclsReturnLocal;
                }

                // A null result is replaced by an empty model so DevSerial can be read; with no
                // lookup, the fetched serial passed to funcIsNewSerial is null.
                var varObj = varclsReturnLocal.GetObject<DeviceModel>("Object");
                if (varObj == null)
                {
                    varObj = new DeviceModel();
                }

                //Se o serial do computador for diferente do serial recuperado da api
                //Apaga o DeviceId para gerar um novo no sistema
                if (_clsDataConfig.funcIsNewSerial(varDevice.DevSerial, varObj.DevSerial))
                {
                    //Apaga o Id do computador para poder localizar pelo serial
                    varDevice.DevId = string.Empty;

                    //Localiza o registro na API pelo Serial
                    varclsReturnLocal = await funcGetAsync(string.Empty, varDevice.DevSerial);
                }
                if (varclsReturnLocal.HasError)
                {
                    return varclsReturnLocal;
                }

                //Salva o Id encontrado na API para substituição
                varObj = varclsReturnLocal.GetObject<DeviceModel>("Object");
                if (varObj == null)
                {
                    varObj = new DeviceModel();
                }
                if (!clsFunction.IsEmpty(varObj.DevId))
                {
                    varDevice.DevId = varObj.DevId;
                }

                //Salva as informações recuperadas
                varclsReturnFunc = await funcSaveAsync(varDevice);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// POSTs when DevId is empty and otherwise PUTs to /{DevId}. The DevId from the reply is
        /// then written into the configuration from funcGetItemByKeyAsync("", true), loaded through
        /// a new clsDataConfig rather than the shared field. A null reply returns the request
        /// result without touching the configuration. An empty DevId in a non-null reply is still
        /// written.
        /// </summary>
        private async Task<clsReturn> funcSaveAsync(DeviceModel pObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //Define o serviços de persistencia
                string varService = string.Empty;
                if (clsFunction.IsEmpty(pObject.DevId))
                {
                    varService = consApiService;
                    varclsReturnFunc = await funcApiPostAsync(varService, pObject);
                }
                else
                {
                    varService = consApiService + "/" + pObject.DevId;
                    varclsReturnFunc = await funcApiPutAsync(varService, pObject);
                }
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                //Recuperar a resposta
                var varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

                //Tratar a resposta persistida
                var varContentResponse = await funcGetResponseContentAsync(varResponse, true);
                var varObject = JsonConvert.DeserializeObject<DeviceModel>(varContentResponse);
                if (varObject == null)
                {
                    return varclsReturnFunc;
                }

                //Atualiza o id na máquina
                clsDataConfig varclsDataConfig = new clsDataConfig();
                var varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync("", true);
                varclsConfig.DeviceId = varObject.DevId;
                await varclsDataConfig.funcUpdateAsync(varclsConfig);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Looks a device up by id, or by serial when the id is null or empty. If both are null or
        /// empty, an empty clsReturn comes back without a request. A NOTFOUND result returns before
        /// any "Object" value is added.
        /// </summary>
        public async Task<clsReturn> funcGetAsync(string pId, string pSerial)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //Define a rota de consumo
                string varService = string.Empty;
                if (!string.IsNullOrEmpty(pId))
                {
                    varService = consApiService + "/id/" + pId;
                }
                else if (!string.IsNullOrEmpty(pSerial))
                {
                    varService = consApiService + "/serial/" + pSerial;
                }
                else
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc = await funcApiGetAsync(varService);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
                {
                    return varclsReturnFunc;
                }

                var varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varContentResponse = await funcGetResponseContentAsync(varResponse, true);
                var varDeviceItem = JsonConvert.DeserializeObject<DeviceModel>(varContentResponse);
                varclsReturnFunc.AddValue(new clsValue("Object", varDeviceItem));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// DevSerial comes from the configuration's ID, while DevDesc, DevOsVer, DevDomain and
        /// DevIntIp describe the machine this process runs on, whichever configuration is passed.
        /// DevUserId is derived by funcGetDevUserId from that same ID, and DevExtIp is not set.
        /// </summary>
        private DeviceModel funcGetData(Configuration pclsConfig)
        {
            return new DeviceModel
            {
                DevId = pclsConfig.DeviceId,
                DevSerial = pclsConfig.ID,
                DevDesc = Environment.MachineName,
                DevOsVer = Environment.OSVersion.VersionString,
                DevIntIp = clsFunction.funcGetInternalIp(),
                DevDomain = Environment.UserDomainName,
                DevUserId = _clsDataConfig.funcGetDevUserId(pclsConfig.ID)
            };
        }
    }

    /// <summary>
    /// Shape of the JSON exchanged with the device routes: DevId is the key in the /id/ and update
    /// routes, and DevSerial is the key in the /serial/ route.
    /// </summary>
    public class DeviceModel
    {
        public string DevId { set; get; }
        public string DevSerial { set; get; }
        public string DevDesc { set; get; }
        public string DevOsVer { set; get; }
        public string DevIntIp { set; get; }
        public string DevExtIp { set; get; }
        public string DevDomain { set; get; }
        public string DevUserId { set; get; }
    }
}
