/*
 * Contract for EDI output on a channel: resolving a name, generating output for a document key and
 * downloading to a folder; pSimulate has a default of false only on generation.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intEdiObject
    {
        Task<clsReturn> funcGetNameAsync(Channel pclsChannel, string pTransName, bool pSimulate);
        Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, Channel pclsChannel, string pChave, Document pclsDoc, bool pSimulate = false);
        Task<clsReturn> funcDownloadAsync(FilialView pclsFilial, string pChave, string pFolderPath, Document pclsDoc);
    }
}
