/*
 * Implements intDocScan for one branch. The constructor stores the FilialView and its GetClone
 * copy, funcExecuteAsync returns a new clsReturn, and funcDFeOutScanAsync throws
 * NotSupportedException. Subscribers can follow status progress through the EventStatusProcess
 * event.
 */
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFCeDistIn : clsAbsDFeService, intDocScan
    {
        public clsNFCeDistIn(FilialView pFilial)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }

        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction) 
        {
            clsReturn varclsReturnFunc = new clsReturn();

            return varclsReturnFunc;
        }
        
        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            // Copying the delegate to a local first means a subscriber removed between the null
            // check and the call cannot cause a NullReferenceException.
            EventStatusProcessHandler handler = EventStatusProcess;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #region  --- Imports ---
        
        public event EventStatusProcessHandler EventStatusProcess;
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction) { throw new System.NotSupportedException(); }

        #endregion
    }
}
