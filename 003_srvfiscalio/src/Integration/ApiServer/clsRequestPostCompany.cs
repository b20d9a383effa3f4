/*
 * Creates or updates a company from a JSON body. The record is looked up by CNPJ or started fresh,
 * then filled field by field: document type from the CNPJ check, state resolved by code or
 * abbreviation, an already stored certificate, the environment and a set of download flags. Each
 * validation failure returns a message before the save, so only records that pass every check
 * reach the insert or update. After the save, the company configuration step runs and the saved
 * record is returned as JSON.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.Integration.ApiServer
{
    public class clsRequestPostCompany : clsAbsRequestEngine, intApiRequestData
    {
        private clsDataFilial varclsDataFilial = new clsDataFilial();

        public clsRequestPostCompany(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, string pHttpRouter)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;

            this.varHttpRouter = pHttpRouter;

            this.varHttpRouter = clsFunction.funcGetValue(this.varHttpRouter, "").ToUpper();
        }

        public async Task<clsReturn> funcExecuteAsync(string pParameter, string pRequest)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // Chooses insert over update at the end, and is passed on to funcSetFilialConfigAsync.
            bool varNewRecord = false;

            try
            {
                clsApiPostCompanyModel varclsObject;

                try
                {
                    // Unparseable JSON returns an invalid-content message. A literal null body
                    // deserializes to null and then throws at the next line, reaching the outer
                    // catch as a 9999 message.
                    varclsObject = JsonConvert.DeserializeObject<clsApiPostCompanyModel>(pRequest);
                }
                catch (Exception ex)
                {
                    clsMessage varclsMessage = new clsMessage("E", "INVALID", "Conteúdo inválido.", ex);
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                // The lookup uses the CNPJ exactly as sent; the value stored below is the form
                // returned by funcClearSpecialCaracter.
                FilialView varclsFilial = await varclsDataFilial.funcGetItemByKeyAsync(varclsObject.CNPJ);

                if (varclsFilial == null)
                {
                    // Marks the record as new so that the final step inserts it rather than
                    // updating it.
                    varclsFilial = await varclsDataFilial.funcNewFilialAsync(null);
                    varNewRecord = true;
                }

                varclsFilial.CNPJ = clsFunction.funcClearSpecialCaracter(varclsObject.CNPJ);

                // Any value that fails the CNPJ check is labelled CPF; no separate CPF check is
                // made here.
                if (clsFunction.funcIsCNPJ(varclsFilial.CNPJ))
                {
                    varclsFilial.TipoDoc = "CNPJ";
                }
                else
                {
                    varclsFilial.TipoDoc = "CPF";
                }

                varclsFilial.Nome = varclsObject.Nome;

                // Estado is first tried as the state key and, only if that finds nothing, as its
                // abbreviation. Either way, the record stores the state's Code.
                Estado varStateFilial = await new clsDataEstado().funcGetItemByKeyAsync(varclsObject.Estado) ?? await new clsDataEstado().funcGetItemBySiglaAsync(varclsObject.Estado);

                if (varStateFilial == null)
                {
                    clsMessage varclsMessage = new clsMessage("E", "NOTFOUND", "Sigla de Estado não encontrada.", null);
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                varclsFilial.Estado = varStateFilial.Code;

                // The certificate must already exist in certificate storage, as
                // clsRequestPostCertItem adds it, under the key given in Certificado. The
                // certificate type is then fixed to A1.
                CertContent varCertContent = await new clsDataCertContent().funcGetItemByKeyAsync(varclsObject.Certificado);

                if (varCertContent == null)
                {
                    clsMessage varclsMessage = new clsMessage("E", "NOTFOUND", "Certificado não encontrado no Fiscal.io Monitor.", null);
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                varclsFilial.Certificado = varclsObject.Certificado;
                varclsFilial.CertifType = "A1";

                // A flag is on when its field holds any non-empty text, so "N" or "false" still
                // store "X"; only a missing or empty value stores an empty string.
                if (string.IsNullOrEmpty(varclsObject.DisableAutoScan))
                {
                    varclsFilial.DisableAutoScan = string.Empty;
                }
                else
                {
                    varclsFilial.DisableAutoScan = "X";
                }

                var varEnvironment = clsFunction.funcGetValue(varclsObject.Environment, "");

                // Environment must be exactly "1" or "2"; anything else, including an empty value,
                // is rejected.
                if (varEnvironment.Equals("1") || varEnvironment.Equals("2"))
                {
                    varclsFilial.Environment = varEnvironment;
                }
                else
                {
                    clsMessage varclsMessage = new clsMessage("E", "NOTFOUND", "Valor inválido para o parâmetro [Environment]", null);
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                if (string.IsNullOrEmpty(varclsObject.GetNFeAndEvent)) { varclsFilial.GetNFeAndEvent = string.Empty; } else { varclsFilial.GetNFeAndEvent = "X"; }
                
                var varNFeDownAuto = clsFunction.funcGetValue(varclsObject.NFeDownAuto, "");

                // String.Contains tests for a substring, so "X", "W", "N" and empty are accepted,
                // as are runs like "XW" or "WN", while "Y" or a lower-case "x" is rejected. The
                // same rule is repeated below for the outbound NF-e, NFC-e and CT-e fields.
                if ("XWN".Contains(varNFeDownAuto) || clsFunction.IsEmpty(varNFeDownAuto)) { varclsFilial.NFeDownAuto = varNFeDownAuto; }
                else
                {
                    clsMessage varclsMessage = new clsMessage("E", "NOTFOUND", "Valor inválido para o parâmetro [InNFeDownAuto]", null);
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                // These three flags follow the same rule: non-empty means "X".
                if (string.IsNullOrEmpty(varclsObject.GetCTeAndEvent)) { varclsFilial.GetCTeAndEvent = string.Empty; } else { varclsFilial.GetCTeAndEvent = "X"; }
                if (string.IsNullOrEmpty(varclsObject.GetMDFeAndEvent)) { varclsFilial.GetMDFeAndEvent = string.Empty; } else { varclsFilial.GetMDFeAndEvent = "X"; }
                if (string.IsNullOrEmpty(varclsObject.GetNFeOutAndEvent)) { varclsFilial.GetNFeOutAndEvent = string.Empty; } else { varclsFilial.GetNFeOutAndEvent = "X"; }

                var varNFeOutDownAuto = clsFunction.funcGetValue(varclsObject.NFeOutDownAuto, "");

                if ("XWN".Contains(varNFeOutDownAuto) || clsFunction.IsEmpty(varNFeOutDownAuto)) { varclsFilial.NFeOutDownAuto = varNFeOutDownAuto; }
                else
                {
                    clsMessage varclsMessage = new clsMessage("E", "NOTFOUND", "Valor inválido para o parâmetro [OutNFeDownAuto]", null);
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                if (string.IsNullOrEmpty(varclsObject.GetNFCeOutAndEvent)) { varclsFilial.GetNFCeOutAndEvent = string.Empty; } else { varclsFilial.GetNFCeOutAndEvent = "X"; }

                var varNFCeOutDownAuto = clsFunction.funcGetValue(varclsObject.NFCeOutDownAuto, "");

                if ("XWN".Contains(varNFCeOutDownAuto) || clsFunction.IsEmpty(varNFCeOutDownAuto)) { varclsFilial.NFCeOutDownAuto = varNFCeOutDownAuto; }
                else
                {
                    clsMessage varclsMessage = new clsMessage("E", "NOTFOUND", "Valor inválido para o parâmetro [OutNFCeDownAuto]", null);
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                if (string.IsNullOrEmpty(varclsObject.GetCTeOutAndEvent)) { varclsFilial.GetCTeOutAndEvent = string.Empty; } else { varclsFilial.GetCTeOutAndEvent = "X"; }

                var varCTeOutDownAuto = clsFunction.funcGetValue(varclsObject.CTeOutDownAuto, "");

                if ("XWN".Contains(varCTeOutDownAuto) || clsFunction.IsEmpty(varCTeOutDownAuto)) { varclsFilial.CTeOutDownAuto = varCTeOutDownAuto; }
                else
                {
                    clsMessage varclsMessage = new clsMessage("E", "NOTFOUND", "Valor inválido para o parâmetro [OutCTeDownAuto]", null);
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                // The save happens only after every check above has passed.
                if (varNewRecord) { await varclsDataFilial.funcInsertAsync(varclsFilial);  }
                else              { await varclsDataFilial.funcUpdateAsync(varclsFilial, true); }

                // Called after the save, with the same record and the new-record flag.
                await clsSrvGeral.funcSetFilialConfigAsync(varclsFilial, varNewRecord, true);

                // The reply is the record as filled and saved here, not the request body.
                string varJson = JsonConvert.SerializeObject(varclsFilial);

                varclsReturnFunc.AddValue(new clsValue("Object", varJson));
            }
            catch (Exception ex)
            {
                // If funcSetFilialConfigAsync throws, the record has already been saved even
                // though the reply is a 9999 message.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }
    }

    /// <summary>
    /// Request shape for the company route. Every field is a string, the flag fields count as on
    /// whenever they are non-empty, and Estado accepts a state key or abbreviation.
    /// </summary>
    public class clsApiPostCompanyModel
    {
        public string CNPJ { get; set; }
        public string Nome { get; set; }

        public string Estado { get; set; }
        public string Certificado { get; set; }
        public string DisableAutoScan { get; set; }
        public string Environment { get; set; }

        public string GetNFeAndEvent { get; set; }
        public string NFeDownAuto { get; set; }
        public string NFeDownTag { get; set; }
        public string NFeInPastPeriod { get; set; }

        public string GetCTeAndEvent { get; set; }
        public string CTeInPastPeriod { get; set; }

        public string GetMDFeAndEvent { get; set; }
        public string MDFeInPastPeriod { get; set; }

        public string GetNFeOutAndEvent { get; set; }
        public string NFeOutDownAuto { get; set; }

        public string GetNFCeOutAndEvent { get; set; }
        public string NFCeOutDownAuto { get; set; }

        public string GetCTeOutAndEvent { get; set; }
        public string CTeOutDownAuto { get; set; }
        
        public string DFeOutDownTag { get; set; }
        public string Socket { get; set; }
    }
}
