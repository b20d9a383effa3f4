/*
 * Contract for an e-mail channel: sending one file or a list of files for a filial, testing and
 * closing the connection, listing mail, and deleting, moving or copying a message described by
 * clsMailInfo.
 */
using data.fiscal.io;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.email
{
    /// <summary>
    /// Interface para a implementação do E-mail
    /// </summary>
    public interface intEmailType
    {
        Task<clsReturn> funcSendFileAsync(string pFilial, string pFilePath, string pFileType);
        /// <summary>
        /// Overload of the single-file send that takes a list of paths in place of one path.
        /// </summary>
        Task<clsReturn> funcSendFileAsync(string pFilial, List<string> pFileList, string pFileType);
        Task<clsReturn> funcTestConnectionAsync();
        Task<clsReturn> funcCloseConnectionAsync();
        Task<clsReturn> funcGetMailListAsync();
        Task<clsReturn> funcDeleteEmailAsync(clsMailInfo pclsMailInfo);
        Task<clsReturn> funcMoveEmailAsync(clsMailInfo pclsMailInfo, string pFolderDestination);
        Task<clsReturn> funcCopyEmailAsync(clsMailInfo pclsMailInfo, string pFolderDestination);
    }
}
