// Part of the stand-in for WinSCP.Session (WinSCP .NET assembly): FTP and FTPS through FluentFTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using FluentFTP;

namespace WinSCP
{
    /// <summary>
    /// Runs the session's remote operations on one FluentFTP client that funcOpen creates and
    /// funcClose drops, so listing, transfers and deletes need funcOpen first. Scanning the
    /// certificate uses a separate client: its validation callback records the hash and then
    /// refuses the certificate. The connect failure that follows is swallowed only when a hash was
    /// recorded.
    /// </summary>
    internal class clsFtpRemote : clsRemote
    {
        private FtpClient _Client;

        internal clsFtpRemote(SessionOptions pOptions) : base(pOptions) { }

        private FtpClient funcNewClient()
        {
            FtpClient varClient = new FtpClient(_Options.HostName, _Options.funcGetPort(), _Options.UserName, _Options.Password);
            varClient.EncryptionMode = _Options.FtpSecure == FtpSecure.Implicit ? FtpEncryptionMode.Implicit
                : _Options.FtpSecure == FtpSecure.Explicit ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
            return varClient;
        }

        /// <summary>A TLS certificate is accepted only without SSL policy errors.</summary>
        internal override void funcOpen()
        {
            _Client = funcNewClient();
            _Client.ValidateCertificate += (c, e) => e.Accept = e.PolicyErrors == SslPolicyErrors.None;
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
            if (_Options.FtpSecure == FtpSecure.None)
                throw new InvalidOperationException("A plain FTP server has no key to scan.");
            if (pAlgorithm != "SHA-256" && pAlgorithm != "SHA-1")
                throw new ArgumentException("Algorithm " + pAlgorithm + " is not supported; use SHA-256 or SHA-1.");
            string varFingerprint = null;
            using (FtpClient varClient = funcNewClient())
            {
                varClient.ValidateCertificate += (c, e) =>
                {
                    using (HashAlgorithm varHash = pAlgorithm == "SHA-1" ? (HashAlgorithm)SHA1.Create() : SHA256.Create())
                        varFingerprint = string.Join(":", varHash.ComputeHash(e.Certificate.GetRawCertData()).Select(b => b.ToString("x2")));
                    e.Accept = false;
                };
                try { varClient.Connect(); }
                catch (Exception) when (varFingerprint != null) { }
            }
            return varFingerprint;
        }

        internal override List<RemoteFileInfo> funcList(string pPath)
        {
            return _Client.GetListing(pPath)
                .Where(i => i.Type == FtpFileSystemObjectType.File || i.Type == FtpFileSystemObjectType.Directory)
                .Select(i => new RemoteFileInfo { Name = i.Name, FullName = i.FullName, IsDirectory = i.Type == FtpFileSystemObjectType.Directory, LastWriteTimeUtc = DateTime.SpecifyKind(i.Modified, DateTimeKind.Utc) })
                .ToList();
        }

        internal override RemoteFileInfo funcGetInfo(string pPath)
        {
            string varName = Session.funcRemoteName(pPath);
            if (_Client.DirectoryExists(pPath)) return new RemoteFileInfo { Name = varName, FullName = pPath, IsDirectory = true };
            if (!_Client.FileExists(pPath)) return null;
            return new RemoteFileInfo { Name = varName, FullName = pPath, LastWriteTimeUtc = DateTime.SpecifyKind(_Client.GetModifiedTime(pPath), DateTimeKind.Utc) };
        }

        internal override void funcMkdir(string pPath) { _Client.CreateDirectory(pPath); }

        internal override void funcRemove(string pPath)
        {
            if (_Client.DirectoryExists(pPath)) _Client.DeleteDirectory(pPath);
            else _Client.DeleteFile(pPath);
        }

        internal override void funcMove(string pSource, string pTarget) { _Client.MoveFile(pSource, pTarget, FtpRemoteExists.Overwrite); }
        internal override void funcUpload(string pLocal, string pRemote) { _Client.UploadFile(pLocal, pRemote, FtpRemoteExists.Overwrite, false); }

        internal override void funcDownload(string pRemote, string pLocal)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pLocal)));
            _Client.DownloadFile(pLocal, pRemote, FtpLocalExists.Overwrite);
        }

        /// <summary>Only on servers with MFMT; others keep the upload time, as with WinSCP.</summary>
        internal override void funcSetTime(string pRemote, DateTime pUtc)
        {
            if (_Client.HasFeature(FtpCapability.MFMT)) _Client.SetModifiedTime(pRemote, pUtc);
        }
    }
}
