/*
 * Keeps the locally stored contact details and the remote contact service in step.
 * funcGetDataAsync builds a ContactModel from a Configuration record, and funcRecoveryAsync pushes
 * that model with a PUT for each stored configuration that already has an email and a contact id.
 * funcSyncAsync works only on the configuration returned by funcGetItemByKeyAsync("", true): it
 * looks the contact up by email or by id through funcGetAsync, reconciles the id and phone, and
 * hands the result to funcSaveAsync. funcSaveAsync chooses POST or PUT and copies the returned id,
 * CntAws* values, phone and CntGetTrain back into the Configuration, which it then writes through
 * the shared clsDataConfig.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsContactService : clsFiscalApi
    {
        /// <summary>
        /// One clsDataConfig instance serves the recovery, sync and save paths, so funcResetBuffer
        /// in funcRecoveryAsync runs on the same object that loaded the list.
        /// </summary>
        private clsDataConfig _clsDataConfig = new clsDataConfig();
        /// <summary>
        /// Base route: lookups append /id/{id} or /email/{email}, updates append /{id}, and a
        /// create posts to it bare.
        /// </summary>
        private const string consApiService = "v1/contact/v2";

        /// <summary>
        /// Re-sends each stored configuration that has both a UserEmail and a ContactId, always as
        /// a PUT to v1/contact/v2/{CntId}, so records without an id are skipped here rather than
        /// created. The first failed PUT ends the loop and its result is returned, so later records
        /// are not sent and funcResetBuffer is not called. On success the caller gets the result of
        /// the last PUT, or an empty clsReturn if no record qualified.
        /// </summary>
        public async Task<clsReturn> funcRecoveryAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                var varListConfig = await _clsDataConfig.funcGetListAsync();
                foreach (var varclsConfigItem in varListConfig)
                {
                    if (!clsFunction.IsEmpty(varclsConfigItem.UserEmail)
                        && !clsFunction.IsEmpty(varclsConfigItem.ContactId))
                    {
                        var varContactItem = await funcGetDataAsync(varclsConfigItem);
                        // CntId comes from ContactId, which the condition above has already
                        // checked as non-empty, so this always builds the update route and never
                        // the bare create route.
                        string varService = consApiService + "/" + varContactItem.CntId;
                        varclsReturnFunc = await funcApiPutAsync(varService, varContactItem);
                        if (varclsReturnFunc.HasError)
                        {
                            return varclsReturnFunc;
                        }
                        var varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                    }
                }
                // Reached only when every qualifying PUT succeeded; an early error return or an
                // exception skips it.
                _clsDataConfig.funcResetBuffer(false);
            }
            catch (Exception ex)
            {
                // The exception is added to whatever result is current, which may already be the
                // result of the last PUT.
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Email takes priority. When a local email is set, the record found by email supplies the
        /// id, and if nothing is found the id is cleared so that funcSaveAsync will POST a new
        /// contact. Only when there is no email is the stored id used for the lookup. In that case
        /// the id is kept only if clsFunction.IsEqual finds that the remote email matches the local
        /// one. In both branches a blank local phone is filled from the remote record.
        /// </summary>
        public async Task<clsReturn> funcSyncAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            ContactModel varContactRet = null;

            try
            {
                //Localiza o Computador
                var varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                var varContactLocal = await funcGetDataAsync(varclsConfig);

                //Procura pelo e-mail informado
                if (!clsFunction.IsEmpty(varContactLocal.CntEmail))
                {
                    varclsReturnFunc = await funcGetAsync(string.Empty, varContactLocal.CntEmail);
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }

                    // funcGetObject never returns null; a NOTFOUND result gives an empty model, so
                    // CntId is blank and the else branch clears the local id.
                    varContactRet = funcGetObject(varclsReturnFunc);
                    if (!clsFunction.IsEmpty(varContactRet.CntId))
                    {
                        varContactLocal.CntId = varContactRet.CntId;
                    }
                    else
                    {
                        // Example: the stored ContactId is "X", but the email lookup finds
                        // nothing, so CntId becomes empty and the save creates a new contact
                        // instead of updating "X".
                        varContactLocal.CntId = string.Empty;
                    }
                    if (clsFunction.IsEmpty(varContactLocal.CntPhone))
                    {
                        varContactLocal.CntPhone = varContactRet.CntPhone;
                    }
                }
                //Procura pelo computador pelo Id
                else if (!clsFunction.IsEmpty(varContactLocal.CntId))
                {
                    varclsReturnFunc = await funcGetAsync(varContactLocal.CntId, string.Empty);
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                    varContactRet = funcGetObject(varclsReturnFunc);
                    // Example: the stored id points to a record whose email differs from the local
                    // one, so the id is cleared and the save posts a new contact under the local
                    // email.
                    if (!clsFunction.IsEqual(varContactLocal.CntEmail, varContactRet.CntEmail, true))
                    {
                        varContactLocal.CntId = string.Empty;
                    }
                    if (clsFunction.IsEmpty(varContactLocal.CntPhone))
                    {
                        varContactLocal.CntPhone = varContactRet.CntPhone;
                    }
                }

                //Ajusta as informações necessárias, onde eu nao tenho confiabilidade no banco local
                if (varContactRet == null)
                {
                    // varContactRet stays null only when neither an email nor an id was set,
                    // because funcGetObject never returns null; in that case no lookup ran and
                    // nothing is saved.
                    return varclsReturnFunc;
                }

                //Salva as informações recuperadas
                varclsReturnFunc = await funcSaveAsync(varclsConfig, varContactLocal);

            }
            catch (Exception ex)
            {
                // Exceptions become a clsMessage with number 9999 and are not thrown, so callers
                // see them only through the returned clsReturn.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Creates the contact with a POST to the base route when CntId is empty, and otherwise
        /// updates it with a PUT to /{CntId}. The reply is deserialized as a ContactModel. Its id,
        /// CntAwsAccKey, CntAwsAccPwd, CntAwsBucket and CntGetTrain overwrite the matching fields
        /// of pclsConfig, which is then saved with funcUpdateAsync. pclsConfig is changed in place,
        /// so the caller sees the new ContactId afterwards.
        /// </summary>
        public async Task<clsReturn> funcSaveAsync(Configuration pclsConfig, ContactModel pObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //Define o serviços de persistencia
                string varService = string.Empty;
                if (clsFunction.IsEmpty(pObject.CntId))
                {
                    varService = consApiService;
                    varclsReturnFunc = await funcApiPostAsync(varService, pObject);
                }
                else
                {
                    varService = consApiService + "/" + pObject.CntId;
                    varclsReturnFunc = await funcApiPutAsync(varService, pObject);
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                //Recuperar a resposta
                var varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

                //Tratar a resposta persistida
                var varContactModel = JsonConvert
                    .DeserializeObject<ContactModel>(await funcGetResponseContentAsync(varResponse, true));
                // An empty body or a literal "null" body deserializes to null; the configuration
                // is then left unchanged and the request result is returned as it is.
                if (varContactModel != null)
                {
                    pclsConfig.ContactId = varContactModel.CntId;
                    pclsConfig.StorageAccKey = varContactModel.CntAwsAccKey;
                    pclsConfig.StorageAccPwd = varContactModel.CntAwsAccPwd;
                    pclsConfig.StorageBucket = varContactModel.CntAwsBucket;

                    // A blank phone in the reply keeps the local UserPhone rather than erasing it.
                    if (!clsFunction.IsEmpty(varContactModel.CntPhone))
                    {
                        pclsConfig.UserPhone = varContactModel.CntPhone;
                    }
                    pclsConfig.UserTrain = varContactModel.CntGetTrain;

                    await _clsDataConfig.funcUpdateAsync(pclsConfig);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Looks a contact up by id, or by email when the id is empty, so the id wins if both are
        /// given. If neither is given, an empty clsReturn comes back and no request is made. On
        /// success the deserialized ContactModel is stored under "Object". A NOTFOUND result
        /// returns without that value, and funcGetObject then turns it into an empty model.
        /// </summary>
        public async Task<clsReturn> funcGetAsync(string pCntId, string pCntEmail)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //Define a rota de consumo
                if (clsFunction.IsEmpty(pCntId)
                    && clsFunction.IsEmpty(pCntEmail))
                {
                    return varclsReturnFunc;
                }
                string varService = string.Empty;
                if (!clsFunction.IsEmpty(pCntId))
                {
                    varService = consApiService + "/id/" + pCntId;
                }
                else
                {
                    varService = consApiService + "/email/" + pCntEmail;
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
                var varContactItem = JsonConvert
                    .DeserializeObject<ContactModel>(await funcGetResponseContentAsync(varResponse, true));
                varclsReturnFunc.AddValue(new clsValue("Object", varContactItem));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Maps Configuration fields one to one onto a ContactModel and passes the email through
        /// clsFunction.funcFixEmail first; no request is made here.
        /// </summary>
        private async Task<ContactModel> funcGetDataAsync(Configuration pclsConfig)
        {
            return new ContactModel
            {
                CntId = pclsConfig.ContactId,
                CntEmail = clsFunction.funcFixEmail(pclsConfig.UserEmail),
                CntName = pclsConfig.UserName,
                CntPosition = pclsConfig.UserPosition,
                CntCompany = pclsConfig.UserCompany,
                CntBusiness = pclsConfig.UserBusiness,
                CntPhone = pclsConfig.UserPhone,
                CntGetTrain = pclsConfig.UserTrain,
                CntMautic = pclsConfig.MauticId,
                CntAwsAccKey = pclsConfig.StorageAccKey,
                CntAwsAccPwd = pclsConfig.StorageAccPwd,
                CntAwsBucket = pclsConfig.StorageBucket
            };
        }
        /// <summary>
        /// Always returns a model: a missing "Object" value yields an empty ContactModel, so
        /// callers can read CntId and CntPhone without a null check.
        /// </summary>
        private ContactModel funcGetObject(clsReturn pclsReturn)
        {
            var varObject = pclsReturn.GetObject("Object");
            if (varObject != null)
            {
                return (ContactModel)varObject;
            }
            else
            {
                return new ContactModel();
            }
        }
    }

    /// <summary>
    /// Shape of the JSON sent to and read from the contact routes by Newtonsoft.Json;
    /// funcGetDataAsync leaves CntAwsUserId unset.
    /// </summary>
    public class ContactModel
    {
        public string CntId { set; get; }
        public string CntEmail { set; get; }
        public string CntName { set; get; }
        public string CntPosition { set; get; }
        public string CntCompany { set; get; }
        public string CntPhone { set; get; }
        public string CntBusiness { set; get; }
        public string CntMautic { set; get; }
        public string CntGetTrain { set; get; }
        public string CntAwsUserId { set; get; }
        public string CntAwsAccKey { set; get; }
        public string CntAwsAccPwd { set; get; }
        public string CntAwsBucket { set; get; }
    }
}
