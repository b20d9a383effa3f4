/*
 * Keeps the branch, its clone and an Event from the constructor. funcExecuteAsync receives an
 * event date and a batch number and returns a newly created clsReturn.
 */
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using Newtonsoft.Json;

namespace srv.fiscal.io
{
    public class clsCFeSatEvent : clsAbsDFeService, intDocEvent
    {
        private Event _Event { get; set; }

        public clsCFeSatEvent(FilialView pFilial, Event pEvent)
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
