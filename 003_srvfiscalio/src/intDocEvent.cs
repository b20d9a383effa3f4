/*
 * Contract for one asynchronous call that takes an event date string and a batch number.
 */
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intDocEvent
    {
        Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum);
    }
}
