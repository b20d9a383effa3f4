/*
 * Contract for an FTP channel: testing the connection or a directory, sending, receiving, deleting
 * and moving files, and listing a directory; every call except the connection test names the
 * remote directory it works in.
 */
using data.fiscal.io;
using FluentFTP;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.ftp
{
    public interface intFtpType
    {
        Task<clsReturn> funcTestConnectionAsync();
        Task<clsReturn> funcTestDirectoryAsync(string pFtpDirectory);
        Task<clsReturn> funcSendFileAsync(string pFtpDirectory, string pXmlPath, string pFilePath, string pFilialId, string pFileType);
        Task<clsReturn> funcDeleteFileAsync(string pFtpDirectory, string pFileName);
        Task<clsReturn> funcMoveFileAsync(string pFtpDirectory, string pFileName, string pFtpDestination);
        Task<clsReturn> funcReceiveFileAsync(string pFtpDirectory, string pFilePath);
        Task<clsReturn> funcGetFileListAsync(string pFtpDirectory);
    }
}
