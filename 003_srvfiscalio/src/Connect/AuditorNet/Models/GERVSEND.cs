/*
 * Pairs a SIGLAESTADO value with an integer CODIGO, and GetUFCode resolves SIGLAESTADO to a state
 * code through clsDataEstado.
 */
using System;
using System.Threading.Tasks;
using data.fiscal.io;

namespace srv.fiscal.io.Connect.AuditorNet.Models
{
    public class GERVSEND
    {
        /// <summary>
        /// Id da UF (Auditor)
        /// </summary>
        public string SIGLAESTADO { get; set; }

        /// <summary>
        /// Id da UF (SLF)
        /// </summary>
        public int CODIGO { get; set; }

        public async Task<string> GetUFCode()
        {
            // A null or empty SIGLAESTADO returns null without any lookup.
            if (string.IsNullOrEmpty(SIGLAESTADO)) { return null; }

            clsDataEstado varclsDataEstado = new clsDataEstado();
            Estado varclsEstado = await varclsDataEstado.funcGetItemBySiglaAsync(SIGLAESTADO);

            // Returns null when the lookup finds no state for the SIGLAESTADO.
            return varclsEstado?.Code;
        }
    }
}
