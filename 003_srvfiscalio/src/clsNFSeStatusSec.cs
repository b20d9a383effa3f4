/*
 * Satisfies intDocEvent for an NFSe status query: the constructor keeps the branch, its clone and
 * the event, and funcExecuteAsync returns an empty clsReturn without any request.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFSeStatusSec : clsAbsDFeService, intDocEvent
    {
        private data.fiscal.io.Event _Event { get; set; }
        private string _HasVal { get; set; }

        public clsNFSeStatusSec(FilialView pFilial, data.fiscal.io.Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }

        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            return new clsReturn();
        }
    }
}
