/*
 * Contract for a scan with an optional TaskAction, an outbound-document scan, and a status event
 * that subscribers can attach to.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intDocScan
    {
        Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction = null);
        Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction);
        event EventStatusProcessHandler EventStatusProcess;
    }
}
