/*
 * Answers a company lookup. The path parameter is checked against channel–company links, and the
 * company record is fetched when a link exists or the channel is set for all companies. The result
 * goes back as JSON, or as a not-found message.
 */
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using System.Web.UI;
using Newtonsoft.Json;
using util.fiscal.io;

namespace srv.fiscal.io.Integration.ApiServer
{
    public class clsRequestGetCompany : clsAbsRequestEngine, intApiRequestData
    {
        /// <summary>
        /// Holds the result for this request. It stays null when neither condition below holds or
        /// when the lookup finds nothing.
        /// </summary>
        private FilialView varChannelFilial = null;

        private clsDataFilial varclsDataFilial = new clsDataFilial();
        private clsDataChannelFilial varclsDataChannelFilial = new clsDataChannelFilial();

        public clsRequestGetCompany(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, string pHttpRouter)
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

            try
            {
                // Company key taken from the upper-cased URL after the "/COMPANY/" prefix.
                var varDocParameter = funcGetParameter(pParameter);

                var varChannelFilial1 = (await this.varclsDataChannelFilial.funcGetListByFilialAsync(varDocParameter)).FirstOrDefault();

                // A channel for all companies reaches every company, as a channelfilial link reaches one.
                if (varChannelFilial1 != null || !clsFunction.IsEmpty(this.varclsChannel?.ForAllCompanies))
                {
                    // Looks up by the linked FilialId when a link exists, otherwise by the raw
                    // parameter, which is how all-company channels reach any company.
                    FilialView varChannelFilial2 = await this.varclsDataFilial.funcGetItemByKeyAsync(varChannelFilial1?.FilialId ?? varDocParameter);

                    this.varChannelFilial = varChannelFilial2;
                }

                // Null here covers both an unlinked company on a restricted channel and a key with
                // no record; both give the same message.
                if (this.varChannelFilial == null)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "NOTFOUND", "Não foi possível consultar a empresa solicitada no momento.", null));
                    return varclsReturnFunc;
                }

                string varJson = JsonConvert.SerializeObject(this.varChannelFilial);

                varclsReturnFunc.AddValue(new clsValue("Object", varJson));
            }
            catch (Exception ex)
            {
                // Failures in the data calls become a 9999 message instead of propagating to the
                // server.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }
    }
}
