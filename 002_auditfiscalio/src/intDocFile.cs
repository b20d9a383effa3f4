/*
 * Defines the contract for a fiscal file service: import a file by name, audit or reset an
 * imported DocFiscal, and label its target flag. Progress is reported through the status event.
 */
#region Usings

using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

#endregion

namespace audit.fiscal.io
{
    public delegate void EventDocFileSrvStatusHandler(object sender, EventDocFileSrvEventArgs e);
    /// <summary>
    /// Unlike the status handler, this one returns a Task&lt;clsReturn&gt;, so whoever raises it
    /// can await the branch data.
    /// </summary>
    public delegate Task<clsReturn> EventDocFileSrvFilialHandler(object sender, EventDocFileSrvEventArgs e);

    public interface intDocFile
    {
        //** Function *//

        Task<clsReturn> funcImportAsync(string pFileName);

        Task<clsReturn> funcAuditAsync(DocFiscal pclsDocFiscal, bool pReset);
        Task<clsReturn> funcResetAsync(DocFiscal pclsDocFiscal);

        string funcGetTarget(string pTarget);

        //** Event *//

        event EventDocFileSrvStatusHandler EventDocFileStatusSrv;

        event EventDocFileSrvFilialHandler EventDocFileFilialSrv;
    }
}
