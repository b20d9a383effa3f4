/*
 * Pairs a FilialView, its clone and an Event under the intDocEvent contract. funcExecuteAsync
 * ignores its date and batch arguments and returns a fresh clsReturn with no messages or values.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFCeEvent : clsAbsDFeService, intDocEvent
    {
        private Event _Event { get; set; }

        public clsNFCeEvent(FilialView pFilial, Event pEvent)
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
