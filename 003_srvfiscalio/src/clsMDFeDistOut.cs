/*
 * Gives MDFe the same scanner shape as the other outgoing scanners, storing the branch and its
 * clone. Both scan entry points complete at once with a new, empty clsReturn; no query, save or
 * status event happens in the shown code.
 */
namespace srv.fiscal.io
{
    using data.fiscal.io;
    using Newtonsoft.Json;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using util.fiscal.io;

    public partial class clsMDFeDistOut : clsAbsDFeService, intDocScan
    {
        public clsMDFeDistOut(FilialView pFilial)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }

        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            var varclsReturnFunc = new clsReturn();
            return varclsReturnFunc;
        }

        public event EventStatusProcessHandler EventStatusProcess;
        /// <summary>
        /// Delegates to funcExecuteAsync, so it yields the same empty result.
        /// </summary>
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction) { return funcExecuteAsync(pclsTaskAction); }

        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            EventStatusProcessHandler handler = EventStatusProcess;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
