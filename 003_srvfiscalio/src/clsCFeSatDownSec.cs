/*
 * Keeps a branch, a clone of it and the Event given at construction. funcExecuteAsync takes an
 * event date and a batch number and returns a newly created clsReturn.
 */
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using Newtonsoft.Json;

namespace srv.fiscal.io
{
    public class clsCFeSatDownSec : clsAbsDFeService, intDocEvent
    {
        private Event _Event { get; set; }
        private string _HasVal { get; set; }

        public clsCFeSatDownSec(FilialView pFilial, Event pEvent)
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
