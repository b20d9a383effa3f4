/*
 * Contract with two execute overloads: by batch number alone, or by batch number plus an NSU
 * number.
 */
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intNSUScan
    {
        Task<clsReturn> funcExecuteAsync(string pBatchNum);
        Task<clsReturn> funcExecuteAsync(string pBatchNum, string pNsuNumber);
    }
}
