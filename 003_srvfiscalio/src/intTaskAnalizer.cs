/*
 * Contract for analyzing one Document asynchronously and returning a clsReturn.
 */
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intTaskAnalizer
    {
        Task<clsReturn> funcExecuteAsync(Document pDocument);
    }
}
