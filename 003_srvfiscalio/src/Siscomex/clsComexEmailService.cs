/*
 * Opens DUE and LPCO pages of the Siscomex portal and e-mails DUE alerts. The link methods append
 * a DUE or LPCO number to a fixed base address and start it as a process; the LPCO variants first
 * fetch the LPCO-to-DUE links for a DUE number, then the LPCO headers for those links.
 * funcSendDueAlertAsync resolves recipients from the Filial record or a fallback parameter, builds
 * an HTML body from the DueHeader and, when the DUE has an LPCO status, appends one block per
 * linked LPCO before handing everything to the e-mail service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using data.fiscal.io;
using NLog;
using plugin.fiscal.io;
using util.fiscal.io;
using srv.fiscal.io.email;

namespace srv.fiscal.io.Siscomex
{
    public class clsComexEmailService
    {
        /// <summary>
        /// Base address for DUE pages; a DUE number is appended after a slash, both when opening
        /// the page and in the alert body.
        /// </summary>
        public static string StrDueLink = "https://portalunico.siscomex.gov.br/due/x/#/dueCompleta";
        /// <summary>
        /// Base address for LPCO pages, extended the same way with an LPCO number.
        /// </summary>
        public static string StrLpcoLink = "https://portalunico.siscomex.gov.br/talpco/x/#/lpco/editar";

        private clsDataParameter _clsDataParam = new clsDataParameter();
        private clsDataConfig _clsDataConfig = new clsDataConfig();
        /// <summary>
        /// Used together with _clsDataLpcoDueLink: links are fetched by DUE number first, then
        /// passed here to load the matching LPCO headers.
        /// </summary>
        private clsDataLpcoHeader _clsDataLpcoHeader = new clsDataLpcoHeader();
        private clsDataLpcoDueLink _clsDataLpcoDueLink = new clsDataLpcoDueLink();

        /// <summary>
        /// Delegates to the string overload using the header's Num.
        /// </summary>
        public bool funcCallDueLink(DueHeader pclsDueHeader)
        {
            return funcCallDueLink(pclsDueHeader.Num);
        }
        public bool funcCallDueLink(string pDueNum)
        {
            // For a DUE number "123" the address is StrDueLink followed by "/123".
            string varDueLink = StrDueLink + "/" + pDueNum;

            System.Diagnostics.Process varSysProc = new System.Diagnostics.Process();
            varSysProc.StartInfo.FileName = varDueLink;
            // Any exception from Start is swallowed, so the method returns true whether or not a
            // page was opened.
            try
            {
                varSysProc.Start();
            }
            catch { }

            return true;
        }

        public async Task<bool> funcCallLpcoLinkAsync(DueHeader pclsDueHeader)
        {
            return await funcCallLpcoLinkAsync(pclsDueHeader.Num);
        }
        public async Task<bool> funcCallLpcoLinkAsync(string pDueNum)
        {
            // One Process object serves every LPCO; each pass replaces FileName and starts it
            // again.
            System.Diagnostics.Process varSysProc = new System.Diagnostics.Process();

            List<LpcoDueLink> varLinkList = await _clsDataLpcoDueLink.funcGetListByDueNumAsync(pDueNum);
            List<LpcoHeader> varLpcoList = await _clsDataLpcoHeader.funcGetListByDueLinkAsync(varLinkList);

            // If the lookup yields an empty list nothing is opened and the result is still true.
            foreach (LpcoHeader pclsLpco in varLpcoList)
            {
                string varLpcoLink = StrLpcoLink + "/" + pclsLpco.LpcoNum;
                varSysProc.StartInfo.FileName = varLpcoLink;
                try
                {
                    varSysProc.Start();
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// Recipients come from the Filial's ComexEmailAlert; only when that is empty is the
        /// "Export-Email-Alert" parameter read instead.
        /// </summary>
        private async Task<String> funcGetEmailAlertAsync(DueHeader pclsDueHeader)
        {
            String varEmailAlert = string.Empty;

            Filial varFilial = (Filial)await srv.fiscal.io.clsSrvGeral.funcGetFilialAsync(pclsDueHeader.Filial);
            varEmailAlert = clsFunction.funcGetValue(varFilial.ComexEmailAlert, "");
            if (clsFunction.IsEmpty(varEmailAlert))
            {
                varEmailAlert = await _clsDataParam.funcGetAsync("Export-Email-Alert", true);
            }

            return varEmailAlert;
        }

        /// <summary>
        /// Returns a fresh clsReturn without sending anything when no recipients are configured;
        /// exceptions are recorded in the returned clsReturn through AddException instead of being
        /// thrown.
        /// </summary>
        public async Task<clsReturn> funcSendDueAlertAsync(DueHeader pclsDueHeader, Boolean pIsNew)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                String varEmailAlert = await funcGetEmailAlertAsync(pclsDueHeader);

                if (clsFunction.IsEmpty(varEmailAlert))
                {
                    return varclsReturnFunc;
                }

                await _clsDataConfig.funcGetItemByKeyAsync("");

                String varEmailSubject = "Fiscal.io - Siscomex Alert - DUE Status";

                // pIsNew switches both the subject and the opening line of the body from status
                // change to new DUE.
                if (pIsNew)
                {
                    varEmailSubject = varEmailSubject = "Fiscal.io - Siscomex Alert - DUE Novo";
                }
                String varEmailBody = "Alteração de status do DUE perante o Siscomex <br>";

                if (pIsNew)
                {
                    varEmailBody = "Novo DUE identificada no Portal do Siscomex <br>";
                }

                // The body is HTML, with <br> ending each line.
                varEmailBody = varEmailBody + "Dados da DUE -----------------------------------------------<br>";
                varEmailBody = varEmailBody + "DUE : " + pclsDueHeader.Num + "<br>";
                varEmailBody = varEmailBody + "Chave : " + pclsDueHeader.Chave + "<br>";
                varEmailBody = varEmailBody + "Status : " + pclsDueHeader.Status + "<br>";
                varEmailBody = varEmailBody + "Canal : " + pclsDueHeader.Canal + "<br>";
                varEmailBody = varEmailBody + "LPCO : " + pclsDueHeader.LpcoStat + "<br>";
                varEmailBody = varEmailBody + "Link : " + StrDueLink + "/" + pclsDueHeader.Num + "<br>";
                varEmailBody = varEmailBody + "Status Admin: " + pclsDueHeader.StatusAdm + "<br>";
                varEmailBody = varEmailBody + "Status Carga: " + pclsDueHeader.StatusCarga + "<br>";
                varEmailBody = varEmailBody + "Exportador : " + pclsDueHeader.ExportaId + " : " + pclsDueHeader.ExportaName + "<br>";
                varEmailBody = varEmailBody + "Declarante : " + pclsDueHeader.DeclaraId + " : " + pclsDueHeader.DeclaraName + "<br>";
                varEmailBody = varEmailBody + "Destino : " + pclsDueHeader.PaisDest + " : " + pclsDueHeader.PaisDestName + "<br>";
                varEmailBody = varEmailBody + "Importador : " + pclsDueHeader.ImportaName + "<br>";
                
                // The LPCO section is added only when the header has an LPCO status, and only if
                // the built text is non-empty.
                if (!clsFunction.IsEmpty(pclsDueHeader.LpcoStat))
                {
                    String varListVld = await funcGetLpcoListBodyAsync(pclsDueHeader);
                    if (!clsFunction.IsEmpty(varListVld))
                    {
                        varEmailBody = varEmailBody + varListVld;
                    }
                }

                // Recipients are separated by ';' with empty entries dropped, so "a;;b;" yields
                // two addresses, a and b.
                List<String> varMailList = varEmailAlert.Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // No CC addresses and no attachments are sent.
                List<String> varMailListCC = new List<string>();
                List<String> varMailAttachFullPathList = new List<string>();

                srv.fiscal.io.email.clsEmailService _clsEmailSrv = new srv.fiscal.io.email.clsEmailService();
                varclsReturnFunc = await _clsEmailSrv.funcSendEmailAsync(varMailList, varMailListCC, varEmailSubject, varEmailBody, varMailAttachFullPathList);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds one block per LPCO linked to the DUE, in the order the lookup returns them; with
        /// no LPCOs the result is an empty string, which the caller skips.
        /// </summary>
        private async Task<String> funcGetLpcoListBodyAsync(DueHeader pclsDueHeader)
        {
            String varEmailBody = string.Empty;

            List<LpcoDueLink> varLinkList = await _clsDataLpcoDueLink.funcGetListByDueNumAsync(pclsDueHeader.Num);
            List<LpcoHeader> varLpcoList = await _clsDataLpcoHeader.funcGetListByDueLinkAsync(varLinkList);

            foreach (LpcoHeader pclsLpco in varLpcoList)
            {
                varEmailBody = varEmailBody + "Dados da LPCO ----------------------------------------------- " + Environment.NewLine;
                varEmailBody = varEmailBody + "LPCO : " + pclsLpco.LpcoNum + " " + Environment.NewLine;
                varEmailBody = varEmailBody + "Chave : " + pclsLpco.Chave + " " + Environment.NewLine;
                varEmailBody = varEmailBody + "Status : " + pclsLpco.StCode + " : " + pclsLpco.StDesc + " " + Environment.NewLine;
                varEmailBody = varEmailBody + "Link : " + StrLpcoLink + "/" + pclsLpco.LpcoNum;
                varEmailBody = varEmailBody + "Orgão : " + pclsLpco.Orgao + " " + Environment.NewLine;
                varEmailBody = varEmailBody + "Base Legal : " + pclsLpco.BaseLegal + " " + Environment.NewLine;
            }

            return varEmailBody;
        }
    }//	public class clsComexEmailService
}
