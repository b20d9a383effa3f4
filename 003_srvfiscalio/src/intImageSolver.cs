/*
 * Contract with two execute overloads, one taking a key, a base64 image, a counter and an optional
 * message, the other a single source.
 */
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intImageSolver
    {
        Task<clsReturn> funcExecuteAsync(string pDocKey, string pBase64Image, int pCounter, string pUserMessage = "");
        Task<clsReturn> funcExecuteAsync(string pSource);
    }
}
