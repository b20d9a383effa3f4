/*
 * Stores a branch, a clone taken at construction and the given Event. Its funcExecuteAsync, taking
 * an event date and a batch number, returns a newly created clsReturn.
 */
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using Newtonsoft.Json;

namespace srv.fiscal.io
{
    public class clsCFeSatDownWbs : clsAbsDFeService, intDocEvent
    {
        private Event _Event { get; set; }

        public clsCFeSatDownWbs(FilialView pFilial, Event pEvent)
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
