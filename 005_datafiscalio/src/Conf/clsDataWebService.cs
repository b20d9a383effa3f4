using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// The tax-authority endpoints (table webservice).
    /// </summary>
    public class clsDataWebService : clsAbsEngineer
    {
        public clsDataWebService() : base() { }
        public clsDataWebService(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>
        /// The endpoint of a service for a state and document type in an environment (1 production,
        /// 2 homologation; empty = any): the row of the state (IBGE code, as Filial.Estado and
        /// cOrgao), else the national row (ESTADO "91", the national environment, or empty).
        /// </summary>
        public async Task<WebService> funcGetItemAsync(string pService, string pEstado, string pDocType, string pEnvironment = "")
        {
            List<WebService> varList = await funcGetListAsync<WebService>(
                "servic = @Servic AND doctyp = @DocTyp AND (estado = @Estado OR estado = @National OR estado IS NULL OR estado = '')" + (clsFunction.IsEmpty(pEnvironment) ? "" : " AND wbsenv = @Env"),
                new { Servic = pService ?? "", DocTyp = pDocType ?? "", Estado = pEstado ?? "", National = "91", Env = pEnvironment ?? "" });
            return varList.FirstOrDefault(r => clsFunction.IsEqual(r.ESTADO, pEstado)) ?? varList.FirstOrDefault(r => clsFunction.IsEqual(r.ESTADO, "91")) ?? varList.FirstOrDefault();
        }

        public Task<WebService> funcUpdateAsync(WebService pclsWebService) { return funcUpdateAsync<WebService>(pclsWebService); }
    }
}
