/*
 * Contract for a cloud drive channel: sending a file for a filial, testing and closing the
 * connection, listing the files and folders under a path, and deleting, streaming or moving a
 * Microsoft Graph DriveItem.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using util.fiscal.io;
using System.Net.Http;
using Microsoft.Graph;

namespace srv.fiscal.io.clouddrive
{
    public interface intCloudDriveType
    {
        #region Channel

        Task<clsReturn> funcSendFileAsync(string pFolderDestin, string pXmlPath, string pFilePath,
            string pFilialId, string pFileType);
        Task<clsReturn> funcTestConnectionAsync();
        Task<clsReturn> funcCloseConnectionAsync();

        #endregion

        Task<clsReturn> funcGetFileListAsync(string pFolderPath);
        Task<clsReturn> funcGetFolderListAsync(string pFolderPath);

        /// <summary>
        /// Unlike the path-based calls above, these three calls act on an existing DriveItem rather
        /// than on a path.
        /// </summary>
        Task<clsReturn> funcDeleteFileAsync(DriveItem pDriveItem);
        Task<clsReturn> funcGetFileStreamAsync(DriveItem pDriveItem);
        Task<clsReturn> funcMoveFileAsync(DriveItem pDriveItem, string pFolderDestin);
    }
}
