/*
 * Defines the contract for one validation rule: claim a line part, check one line with its count,
 * give a proposal, and reset a document.
 */
#region Usings

using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

#endregion

namespace audit.fiscal.io
{
    public interface intValRole
    {
        Task<clsReturn> funcExecuteAsync(DocFiscal pclsDoc, string pLineStr, long pLineCnt);

        string funcGetProposal();

        bool funcIsMine(string pDocPart);

        Task<clsReturn> funcResetAudit(DocFiscal pclsFisc);
    }
}
