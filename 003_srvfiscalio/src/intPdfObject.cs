/*
 * Contract for PDF handling per filial and key: downloading to a folder, generating, building a
 * report, resolving a file path and checking that the file exists; only the last two calls are
 * synchronous.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intPdfObject
    {
        Task<clsReturn> funcDownloadAsync(FilialView pclsFilial, string pChave, string pFolderPath, Document pclsDoc);
        Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, string pChave, Document pclsDoc);
        Task<clsReturn> funcGetReportAsync(FilialView pclsFilial, string pChave, Document pclsDoc);
        string funcGetFilePath(FilialView pclsFilial, string pChave);
        bool funcPdfExist(FilialView pclsFilial, string pChave);
    }
}
