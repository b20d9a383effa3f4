/*
 * Implements intDocEvent for a branch and an Event. The constructor keeps the FilialView, its
 * GetClone copy and the event, and funcExecuteAsync returns a new clsReturn with nothing added.
 */
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFCeDownWbs : clsAbsDFeService, intDocEvent
    {
        private Event _Event { get; set; }

        public clsNFCeDownWbs(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }

        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            return varclsReturnFunc;
        }
    }
}
