/*
 * Builds data.fiscal.io.Event records for a document key. The string overload turns a tpEvento
 * code into an enEvent value and hands it to the enum overload, which fills Chave, Cnpj, cOrgao,
 * tpEvento, nSeqEvento and xEvento. For repeatable events the sequence comes from
 * funcGetNextSeqAsync, which reads the last stored event with the same key and code through
 * clsDataEvent and adds one. Every event is then stamped with the configured user e-mail, the
 * machine name and the caller's agent string.
 */
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsEventTemplate
    {
        /// <summary>
        /// One config reader per template instance, used at the end of every enum-overload call to
        /// fill Email.
        /// </summary>
        private clsDataConfig varclsDataConfig = new clsDataConfig();

        public async Task<data.fiscal.io.Event> GetAsync(FilialView pclsFilial, string pDocKey, string pTpEvent, string pAgent)
        {
            // An unknown code leaves None, which matches no case in the other overload. The result
            // then carries only Chave, Cnpj, Email, Machine and Agent, with tpEvento and
            // nSeqEvento unset.
            enEvent varEnEvent = enEvent.None;

            switch (pTpEvent)
            {
                case "210210":
                    varEnEvent = enEvent.CienciaOperacao;
                    break;
                case "210200":
                    varEnEvent = enEvent.ConfirmacaoOperacao;
                    break;
                case "210240":
                    varEnEvent = enEvent.OperacaoNaoRealizada;
                    break;
                case "210220":
                    varEnEvent = enEvent.OperacaoDesconhecida;
                    break;

                case "959595":
                    varEnEvent = enEvent.DownloadXmlWbs;
                    break;
                case "757575":
                    varEnEvent = enEvent.DownloadXmlAut;
                    break;
                case "949494":
                    varEnEvent = enEvent.ConsStatusDFeSimple;
                    break;
                case "747474":
                    varEnEvent = enEvent.ConsStatusDFeFull;
                    break;

                case "610110":
                    varEnEvent = enEvent.ServicoEmDesacordo;
                    break;
                case "610111":
                    varEnEvent = enEvent.ServicoEmDesacordoCanc;
                    break;

                case "203202":
                    varEnEvent = enEvent.NFSeConfirmTomador;
                    break;

                case "203206":
                    varEnEvent = enEvent.NFSeRecusaTomador;
                    break;
            }
            return await GetAsync(pclsFilial, pDocKey, varEnEvent, pAgent);
        }

        public async Task<data.fiscal.io.Event> GetAsync(FilialView pclsFilial, string pDocKey, enEvent pEventType, string pAgent)
        {
            data.fiscal.io.Event varclsEvent = new data.fiscal.io.Event();
            varclsEvent.Chave = pDocKey;
            varclsEvent.Cnpj = pclsFilial.CNPJ;
            // Derived once from the key and used only to choose between the two download
            // descriptions below.
            string varDocModel = clsFunction.funcGetDFeModel(pDocKey);
            
            switch (pEventType)
            {
                // CienciaOperacao always uses sequence "01" without a database lookup, while the
                // other three 2102xx events compute a two-digit next sequence.
                case enEvent.CienciaOperacao:
                    varclsEvent.cOrgao = "91";
                    varclsEvent.tpEvento = "210210";
                    varclsEvent.nSeqEvento = "01";
                    varclsEvent.xEvento = "Ciencia da Operacao";
                    break;
                case enEvent.ConfirmacaoOperacao:
                    varclsEvent.cOrgao = "91";
                    varclsEvent.tpEvento = "210200";
                    // tpEvento must be assigned before this call, because funcGetNextSeqAsync
                    // looks up the last event by Chave and tpEvento. For example, a stored "01"
                    // yields "02".
                    varclsEvent.nSeqEvento = await funcGetNextSeqAsync(pclsFilial, varclsEvent, 2);
                    varclsEvent.xEvento = "Confirmacao da Operacao";
                    break;
                case enEvent.OperacaoNaoRealizada:
                    varclsEvent.cOrgao = "91";
                    varclsEvent.tpEvento = "210240";
                    varclsEvent.nSeqEvento = await funcGetNextSeqAsync(pclsFilial, varclsEvent, 2);
                    varclsEvent.xEvento = "Operacao nao Realizada";
                    break;
                case enEvent.OperacaoDesconhecida:
                    varclsEvent.cOrgao = "91";
                    varclsEvent.tpEvento = "210220";
                    varclsEvent.nSeqEvento = await funcGetNextSeqAsync(pclsFilial, varclsEvent, 2);
                    varclsEvent.xEvento = "Desconhecimento da Operacao";
                    break;

                case enEvent.ServicoEmDesacordo:
                    // cOrgao is taken from the first two characters of the key, so a key shorter
                    // than two characters makes Substring throw ArgumentOutOfRangeException. The
                    // sequence is padded to three digits, so a stored "004" becomes "005".
                    varclsEvent.cOrgao = pDocKey.Substring(0, 2);
                    varclsEvent.tpEvento = "610110";
                    varclsEvent.nSeqEvento = await funcGetNextSeqAsync(pclsFilial, varclsEvent, 3);
                    varclsEvent.xEvento = "Prestacao do Servico em Desacordo";
                    break;
                case enEvent.ServicoEmDesacordoCanc:
                    varclsEvent.cOrgao = pDocKey.Substring(0, 2);
                    varclsEvent.tpEvento = "610111";
                    varclsEvent.nSeqEvento = await funcGetNextSeqAsync(pclsFilial, varclsEvent, 3);
                    varclsEvent.xEvento = "Cancelamento Prestacao do Servico em Desacordo";
                    break;

                case enEvent.DownloadXmlWbs:
                    varclsEvent.cOrgao = "91";
                    varclsEvent.tpEvento = "959595";
                    // The webservice download always uses a fixed "1". The authorised download
                    // below computes a one-digit sequence, and after "9" it gives "10", since D1
                    // only sets a minimum width.
                    varclsEvent.nSeqEvento = "1";
                    // Only NFe keys get a description mentioning manifestation; every other model
                    // shares the plain "Download de XML".
                    if (clsFunction.funcIsNFe(varDocModel))
                        varclsEvent.xEvento = "Download de XML com Manifestação";
                    else
                        varclsEvent.xEvento = "Download de XML";
                    break;
                case enEvent.DownloadXmlAut:
                    varclsEvent.cOrgao = "91";
                    varclsEvent.tpEvento = "757575";
                    varclsEvent.nSeqEvento = await funcGetNextSeqAsync(pclsFilial, varclsEvent, 1);
                    if (clsFunction.funcIsNFe(varDocModel))
                        varclsEvent.xEvento = "Download de XML sem Manifestação";
                    else
                        varclsEvent.xEvento = "Download de XML";
                    break;
                case enEvent.ConsStatusDFeSimple:
                    // Both status queries take cOrgao from the key, like the ServicoEmDesacordo
                    // events, and use a single-digit minimum for the sequence.
                    varclsEvent.cOrgao = pDocKey.Substring(0, 2);
                    varclsEvent.tpEvento = "949494";
                    varclsEvent.nSeqEvento = await funcGetNextSeqAsync(pclsFilial, varclsEvent, 1);
                    varclsEvent.xEvento = "Consulta simples";
                    break;
                case enEvent.ConsStatusDFeFull:
                    varclsEvent.cOrgao = pDocKey.Substring(0, 2);
                    varclsEvent.tpEvento = "747474";
                    varclsEvent.nSeqEvento = await funcGetNextSeqAsync(pclsFilial, varclsEvent, 1);
                    varclsEvent.xEvento = "Consulta completa";
                    break;

                // Both NFS-e events use a fixed sequence "01" and cOrgao "91" with no lookup.
                case enEvent.NFSeConfirmTomador:
                    varclsEvent.cOrgao = "91";
                    varclsEvent.tpEvento = "203202";
                    varclsEvent.nSeqEvento = "01";
                    varclsEvent.xEvento = "Manifestação de NFS-e - Confirmação do Tomador";
                    break;
                case enEvent.NFSeRecusaTomador:
                    varclsEvent.cOrgao = "91";
                    varclsEvent.tpEvento = "203206";
                    varclsEvent.nSeqEvento = "01";
                    varclsEvent.xEvento = "Manifestação de NFS-e - Rejeição do Tomador";
                    break;
            }
            // Runs for every event type, including None. The null-conditional leaves Email null
            // when no configuration item comes back.
            var varConfig = await varclsDataConfig.funcGetItemByKeyAsync("", true);

            varclsEvent.Email = varConfig?.UserEmail;
            varclsEvent.Machine = System.Environment.MachineName;
            varclsEvent.Agent = pAgent;

            return varclsEvent;
        }

        /// <summary>
        /// Asks clsDataEvent for the last event with this key and code, converts its nSeqEvento
        /// with funcConvStrToInt and adds one. When no record is found, null is passed to the
        /// converter. pDigits sets the minimum width of the formatted result.
        /// </summary>
        private async Task<string> funcGetNextSeqAsync(FilialView pclsFilial, data.fiscal.io.Event pEvent, int pDigits = 1)
        {
            var varRetorno = await new clsDataEvent().funcGetLastSeq(pEvent.Chave, pEvent.tpEvento, 5);
            // With pDigits 2 and a stored "07", the steps give 7 + 1 = 8 and then ToString("D2") =
            // "08". With pDigits 3 and a stored "099", they give "100".
            return (clsFunction.funcConvStrToInt(varRetorno?.nSeqEvento) + 1).ToString(string.Format("D{0}", pDigits));
        }
    }
}
