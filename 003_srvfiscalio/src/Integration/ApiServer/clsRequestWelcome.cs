/*
 * Answers with a fixed, multi-line welcome text that points callers to the documentation; it reads
 * no data and ignores both parameters.
 */
namespace srv.fiscal.io.Integration.ApiServer
{
    using System.Threading.Tasks;
    using util.fiscal.io;

    public class clsRequestWelcome : clsAbsRequestEngine, intApiRequestData
    {
        /// <summary>
        /// Unlike the other request handlers, this class has no constructor, so it sets no
        /// configuration, channel, tracer or route, and uses none of them.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(string pParameter, string pRequest)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            
            try
            {
                string varWelcome = "Seja bem vindo ao Fiscal.io Server";
                    varWelcome = varWelcome + System.Environment.NewLine + "utilize este endereço para comunicar com o Fiscal.io Monitor";
                    varWelcome = varWelcome + System.Environment.NewLine + "A comunicação deve ser feita utizando JSON.";
                    varWelcome = varWelcome + System.Environment.NewLine + "Para mais informações consulte nossa documentação em";
                    varWelcome = varWelcome + System.Environment.NewLine + "https://support.example/portal/pt/kb/articles/importacao-web-api";

                // The lines are joined with Environment.NewLine, so the separator follows the
                // server's platform, e.g. "\r\n" on Windows.
                varclsReturnFunc.AddValue(new clsValue("Object", varWelcome));
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }
    }
}
