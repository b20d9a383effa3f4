/*
 * Contract for one asynchronous call that takes a parameter string and a request string and
 * returns clsReturn.
 */
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.Integration.ApiServer
{
    public interface intApiRequestData
    {
        Task<clsReturn> funcExecuteAsync(string pParameter, string pRequest);
    }
}
