/*
 * Contract for running a task action against a file path and for recycling a document.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intInterfaceType
    {
        Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath);
        Task<clsReturn> funcRecycleAsync(Document pclsDoc);
    }
}
