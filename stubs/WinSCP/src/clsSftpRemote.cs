// Part of the stand-in for WinSCP.Session (WinSCP .NET assembly): SFTP through SSH.NET's SftpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace WinSCP
{
    internal class clsSftpRemote : clsRemote
    {
        private SftpClient _Client;

        internal clsSftpRemote(SessionOptions pOptions) : base(pOptions) { }

        internal override void funcOpen()
        {
            _Client = new SftpClient(funcGetSshConnectionInfo());
            funcCheckHostKey(_Client);
            _Client.Connect();
        }

        internal override void funcClose()
        {
            _Client?.Disconnect();
            _Client?.Dispose();
            _Client = null;
        }

        internal override string funcScanFingerprint(string pAlgorithm)
        {
            return funcScanSshFingerprint(new SftpClient(funcGetSshConnectionInfo()), pAlgorithm);
        }

        internal override List<RemoteFileInfo> funcList(string pPath)
        {
            return _Client.ListDirectory(pPath).Where(f => f.Name != "." && f.Name != "..").Select(funcToInfo).ToList();
        }

        internal override RemoteFileInfo funcGetInfo(string pPath)
        {
            try { return funcToInfo(_Client.Get(pPath)); }
            catch (SftpPathNotFoundException) { return null; }
        }

        internal override void funcMkdir(string pPath) { _Client.CreateDirectory(pPath); }

        internal override void funcRemove(string pPath)
        {
            SftpFile varFile = _Client.Get(pPath);
            if (varFile.IsDirectory)
            {
                foreach (RemoteFileInfo varEntry in funcList(varFile.FullName)) funcRemove(varEntry.FullName);
                _Client.DeleteDirectory(varFile.FullName);
            }
            else
            {
                _Client.DeleteFile(pPath);
            }
        }

        /// <summary>posix-rename, so an existing target is replaced.</summary>
        internal override void funcMove(string pSource, string pTarget) { _Client.RenameFile(pSource, pTarget, true); }

        internal override void funcUpload(string pLocal, string pRemote)
        {
            using (FileStream varStream = File.OpenRead(pLocal)) _Client.UploadFile(varStream, pRemote, true);
        }

        internal override void funcDownload(string pRemote, string pLocal)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pLocal)));
            using (FileStream varStream = File.Create(pLocal)) _Client.DownloadFile(pRemote, varStream);
        }

        internal override void funcSetTime(string pRemote, DateTime pUtc)
        {
            SftpFileAttributes varAttributes = _Client.GetAttributes(pRemote);
            varAttributes.LastWriteTime = pUtc.ToLocalTime();
            varAttributes.LastAccessTime = pUtc.ToLocalTime();
            _Client.SetAttributes(pRemote, varAttributes);
        }

        private static RemoteFileInfo funcToInfo(SftpFile pFile)
        {
            return new RemoteFileInfo { Name = pFile.Name, FullName = pFile.FullName, IsDirectory = pFile.IsDirectory, LastWriteTimeUtc = pFile.LastWriteTimeUtc };
        }
    }
}
