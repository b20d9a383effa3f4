// Stand-in for WinSCP.Session of the WinSCP .NET assembly (which drives WinSCP.exe: no registry
// serves it and Mono does not run it). SFTP goes to SSH.NET's SftpClient, SCP to SSH.NET's
// ScpClient and shell commands, FTP and FTPS to FluentFTP; WebDAV and S3 are not carried and fail
// to open. Transfers keep the source file's time stamp, as WinSCP does by default.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace WinSCP
{
    public sealed class Session
    {
        private clsRemote _Remote;

        /// <summary>True from a successful Open until Close.</summary>
        public bool Opened
        {
            get { return _Remote != null; }
        }

        /// <summary>
        /// Opens the session. As WinSCP: SFTP and SCP need SshHostKeyFingerprint and open only
        /// when the server's host key matches it; SshHostKeyFingerprint with FTP, or FtpSecure
        /// with SFTP/SCP, is an ArgumentException; a second Open throws InvalidOperationException.
        /// </summary>
        public void Open(SessionOptions sessionOptions)
        {
            if (sessionOptions == null) throw new ArgumentNullException(nameof(sessionOptions));
            if (_Remote != null) throw new InvalidOperationException("Session is already opened");
            funcCheckOptions(sessionOptions);
            if (sessionOptions.IsSsh && string.IsNullOrEmpty(sessionOptions.SshHostKeyFingerprint))
                throw new ArgumentException("SessionOptions.Protocol is Protocol.Sftp or Protocol.Scp, but SessionOptions.SshHostKeyFingerprint is not set.");

            clsRemote varRemote = funcCreateRemote(sessionOptions);
            varRemote.funcOpen();
            _Remote = varRemote;
        }

        /// <summary>Closes the connection; the session may be opened again.</summary>
        public void Close()
        {
            clsRemote varRemote = _Remote;
            _Remote = null;
            varRemote?.funcClose();
        }

        /// <summary>
        /// Connects only to read the server's key: for SFTP/SCP the SSH host key ("ssh-ed25519 255
        /// base64" with "SHA-256", "ssh-rsa 2048 aa:bb:.." with "MD5"), for FTPS the TLS
        /// certificate ("aa:bb:.." of its SHA-256 or, with "SHA-1", SHA-1 hash). Plain FTP has no
        /// key and throws, as do WebDAV and S3 here.
        /// </summary>
        public string ScanFingerprint(SessionOptions sessionOptions, string algorithm)
        {
            if (sessionOptions == null) throw new ArgumentNullException(nameof(sessionOptions));
            funcCheckOptions(sessionOptions);
            return funcCreateRemote(sessionOptions).funcScanFingerprint(algorithm);
        }

        /// <summary>
        /// The files (not folders) under path whose name fits mask ("*" and "?" wildcards; empty
        /// or null fits all), with AllDirectories also those of every subfolder.
        /// </summary>
        public IEnumerable<RemoteFileInfo> EnumerateRemoteFiles(string path, string mask, EnumerationOptions options)
        {
            clsRemote varRemote = funcGetRemote();
            Regex varMask = funcMaskToRegex(mask);
            List<RemoteFileInfo> varList = new List<RemoteFileInfo>();
            funcCollect(varRemote, path, (options & EnumerationOptions.AllDirectories) != 0, varList);
            return varList.Where(f => varMask == null || varMask.IsMatch(f.Name)).ToList();
        }

        /// <summary>
        /// Brings localDirectory up to date with remoteDirectory and its subfolders: a remote file
        /// missing locally, or newer than the local one (with mirror: of another time), is
        /// downloaded. With removeFiles, local files and folders missing remotely are deleted.
        /// </summary>
        public void SynchronizeDirectories(SynchronizationMode mode, string localPath, string remotePath, bool removeFiles, bool mirror, SynchronizationCriteria criteria)
        {
            clsRemote varRemote = funcGetRemote();
            Directory.CreateDirectory(localPath);
            List<RemoteFileInfo> varEntries = varRemote.funcList(remotePath);

            foreach (RemoteFileInfo varEntry in varEntries)
            {
                string varLocal = Path.Combine(localPath, varEntry.Name);
                if (varEntry.IsDirectory)
                {
                    SynchronizeDirectories(mode, varLocal, varEntry.FullName, removeFiles, mirror, criteria);
                    continue;
                }
                FileInfo varInfo = new FileInfo(varLocal);
                bool varTransfer = !varInfo.Exists
                    || (mirror ? varInfo.LastWriteTimeUtc != varEntry.LastWriteTimeUtc : varEntry.LastWriteTimeUtc > varInfo.LastWriteTimeUtc);
                if (varTransfer)
                {
                    varRemote.funcDownload(varEntry.FullName, varLocal);
                    File.SetLastWriteTimeUtc(varLocal, varEntry.LastWriteTimeUtc);
                }
            }

            if (removeFiles)
            {
                HashSet<string> varNames = new HashSet<string>(varEntries.Select(e => e.Name));
                foreach (string varFile in Directory.GetFiles(localPath).Where(f => !varNames.Contains(Path.GetFileName(f))))
                    File.Delete(varFile);
                foreach (string varDir in Directory.GetDirectories(localPath).Where(d => !varNames.Contains(Path.GetFileName(d))))
                    Directory.Delete(varDir, true);
            }
        }

        /// <summary>
        /// Downloads one remote file into localDirectory under its own name, replacing a local file
        /// of that name; with remove, the remote file is deleted after the download.
        /// </summary>
        public void GetFileToDirectory(string remoteFilePath, string localDirectory, bool remove, TransferOptions options)
        {
            clsRemote varRemote = funcGetRemote();
            RemoteFileInfo varInfo = varRemote.funcGetInfo(remoteFilePath);
            if (varInfo == null || varInfo.IsDirectory)
                throw new FileNotFoundException("File " + remoteFilePath + " does not exist.", remoteFilePath);

            string varLocal = Path.Combine(localDirectory, funcRemoteName(remoteFilePath));
            varRemote.funcDownload(remoteFilePath, varLocal);
            File.SetLastWriteTimeUtc(varLocal, varInfo.LastWriteTimeUtc);
            if (remove) varRemote.funcRemove(remoteFilePath);
        }

        /// <summary>
        /// Uploads one local file to remotePath (a path ending in "/" is a folder: the file keeps
        /// its name), replacing a remote file; with remove, the local file is deleted afterwards.
        /// As WinSCP, a failed transfer does not throw: it is kept in the result, whose Check()
        /// throws it.
        /// </summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove, TransferOptions options)
        {
            clsRemote varRemote = funcGetRemote();
            TransferOperationResult varResult = new TransferOperationResult();
            try
            {
                if (!File.Exists(localPath))
                    throw new FileNotFoundException("File " + localPath + " does not exist.", localPath);

                string varTarget = remotePath.EndsWith("/") ? remotePath + Path.GetFileName(localPath) : remotePath;
                varRemote.funcUpload(localPath, varTarget);
                varRemote.funcSetTime(varTarget, File.GetLastWriteTimeUtc(localPath));
                if (remove) File.Delete(localPath);
            }
            catch (Exception ex)
            {
                varResult.Failures.Add(ex);
            }
            return varResult;
        }

        /// <summary>True when a file or folder is at path.</summary>
        public bool FileExists(string path)
        {
            return funcGetRemote().funcGetInfo(path) != null;
        }

        public void CreateDirectory(string path)
        {
            funcGetRemote().funcMkdir(path);
        }

        public void RemoveFile(string path)
        {
            funcGetRemote().funcRemove(path);
        }

        /// <summary>Moves or renames; a target ending in "/" is a folder the file moves into.</summary>
        public void MoveFile(string sourcePath, string targetPath)
        {
            string varTarget = targetPath.EndsWith("/") ? targetPath + funcRemoteName(sourcePath) : targetPath;
            funcGetRemote().funcMove(sourcePath, varTarget);
        }

        private clsRemote funcGetRemote()
        {
            if (_Remote == null) throw new InvalidOperationException("Session is not opened");
            return _Remote;
        }

        private static void funcCheckOptions(SessionOptions pOptions)
        {
            if (string.IsNullOrEmpty(pOptions.HostName))
                throw new ArgumentException("SessionOptions.HostName is not set.");
            if (!string.IsNullOrEmpty(pOptions.SshHostKeyFingerprint) && !pOptions.IsSsh)
                throw new ArgumentException("SessionOptions.SshHostKeyFingerprint is set, but SessionOptions.Protocol is neither Protocol.Sftp nor Protocol.Scp.");
            if (pOptions.FtpSecure != FtpSecure.None && pOptions.Protocol != Protocol.Ftp)
                throw new ArgumentException("SessionOptions.FtpSecure is not FtpSecure.None, but SessionOptions.Protocol is not Protocol.Ftp.");
        }

        private static clsRemote funcCreateRemote(SessionOptions pOptions)
        {
            switch (pOptions.Protocol)
            {
                case Protocol.Sftp: return new clsSftpRemote(pOptions);
                case Protocol.Scp: return new clsScpRemote(pOptions);
                case Protocol.Ftp: return new clsFtpRemote(pOptions);
                default: throw new NotSupportedException("Protocol " + pOptions.Protocol + " is not carried by this WinSCP stand-in (SFTP, SCP and FTP/FTPS only).");
            }
        }

        private static void funcCollect(clsRemote pRemote, string pPath, bool pRecursive, List<RemoteFileInfo> pList)
        {
            foreach (RemoteFileInfo varEntry in pRemote.funcList(pPath))
            {
                if (!varEntry.IsDirectory) pList.Add(varEntry);
                else if (pRecursive) funcCollect(pRemote, varEntry.FullName, true, pList);
            }
        }

        private static Regex funcMaskToRegex(string pMask)
        {
            if (string.IsNullOrEmpty(pMask) || pMask == "*" || pMask == "*.*") return null;
            return new Regex("^" + Regex.Escape(pMask).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
        }

        internal static string funcRemoteName(string pPath)
        {
            string varPath = pPath.TrimEnd('/');
            int varSlash = varPath.LastIndexOf('/');
            return varSlash >= 0 ? varPath.Substring(varSlash + 1) : varPath;
        }
    }
}
