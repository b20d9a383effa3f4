// Part of the stand-in for WinSCP.Session (WinSCP .NET assembly): what one protocol does for the
// session, carried by SSH.NET (SFTP, SCP) or FluentFTP (FTP, FTPS).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace WinSCP
{
    internal abstract class clsRemote
    {
        protected readonly SessionOptions _Options;

        protected clsRemote(SessionOptions pOptions) { _Options = pOptions; }

        internal abstract void funcOpen();
        internal abstract void funcClose();
        internal abstract string funcScanFingerprint(string pAlgorithm);
        /// <summary>The entries of a folder, without "." and "..".</summary>
        internal abstract List<RemoteFileInfo> funcList(string pPath);
        /// <summary>The file or folder at the path, or null when there is none.</summary>
        internal abstract RemoteFileInfo funcGetInfo(string pPath);
        internal abstract void funcMkdir(string pPath);
        internal abstract void funcRemove(string pPath);
        internal abstract void funcMove(string pSource, string pTarget);
        internal abstract void funcUpload(string pLocal, string pRemote);
        internal abstract void funcDownload(string pRemote, string pLocal);
        internal abstract void funcSetTime(string pRemote, DateTime pUtc);

        /// <summary>Password, and keyboard-interactive answered with the password, as WinSCP tries both.</summary>
        protected ConnectionInfo funcGetSshConnectionInfo()
        {
            KeyboardInteractiveAuthenticationMethod varKeyboard = new KeyboardInteractiveAuthenticationMethod(_Options.UserName);
            varKeyboard.AuthenticationPrompt += (s, e) =>
            {
                foreach (AuthenticationPrompt varPrompt in e.Prompts) varPrompt.Response = _Options.Password;
            };
            return new ConnectionInfo(_Options.HostName, _Options.funcGetPort(), _Options.UserName,
                new PasswordAuthenticationMethod(_Options.UserName, _Options.Password ?? string.Empty), varKeyboard);
        }

        /// <summary>The host key check of an SSH connection: trusted only when it fits SshHostKeyFingerprint.</summary>
        protected void funcCheckHostKey(BaseClient pClient)
        {
            pClient.HostKeyReceived += (s, e) => e.CanTrust = funcFitsFingerprint(e, _Options.SshHostKeyFingerprint);
        }

        /// <summary>Connects the SSH client only to read the host key, which it then refuses.</summary>
        protected string funcScanSshFingerprint(BaseClient pClient, string pAlgorithm)
        {
            if (pAlgorithm != "SHA-256" && pAlgorithm != "MD5")
                throw new ArgumentException("Algorithm " + pAlgorithm + " is not supported; use SHA-256 or MD5.");
            string varFingerprint = null;
            pClient.HostKeyReceived += (s, e) =>
            {
                varFingerprint = e.HostKeyName + " " + e.KeyLength + " " + (pAlgorithm == "MD5" ? funcMd5(e.HostKey) : funcSha256(e.HostKey));
                e.CanTrust = false;
            };
            try { pClient.Connect(); }
            catch (SshConnectionException) when (varFingerprint != null) { }
            finally { pClient.Dispose(); }
            return varFingerprint;
        }

        /// <summary>
        /// The expected fingerprint may be the whole "type bits hash" or the hash alone, SHA-256
        /// in base64 (padding optional) or MD5 in hex pairs; alternatives apart by ";".
        /// </summary>
        private static bool funcFitsFingerprint(HostKeyEventArgs pKey, string pExpected)
        {
            if (string.IsNullOrEmpty(pExpected)) return false;
            string varSha = funcSha256(pKey.HostKey);
            string varMd5 = funcMd5(pKey.HostKey);
            foreach (string varAlternative in pExpected.Split(';'))
            {
                string varHash = varAlternative.Trim().Split(' ').Last();
                if (varHash.TrimEnd('=') == varSha || string.Equals(varHash, varMd5, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string funcSha256(byte[] pKey)
        {
            using (SHA256 varSha = SHA256.Create()) return Convert.ToBase64String(varSha.ComputeHash(pKey)).TrimEnd('=');
        }

        private static string funcMd5(byte[] pKey)
        {
            using (MD5 varMd5 = MD5.Create()) return string.Join(":", varMd5.ComputeHash(pKey).Select(b => b.ToString("x2")));
        }
    }
}
