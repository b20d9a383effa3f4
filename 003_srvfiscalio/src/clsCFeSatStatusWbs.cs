/*
 * Stores the branch, a construction-time clone and the given Event. funcExecuteAsync takes an
 * event date and a batch number and hands back a newly created clsReturn.
 */
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using Newtonsoft.Json;

namespace srv.fiscal.io
{
    public class clsCFeSatStatusWbs : clsAbsDFeService, intDocEvent
    {
        private Event _Event { get; set; }

        public clsCFeSatStatusWbs(FilialView pFilial, Event pEvent)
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
