// Stand-in for the WinSCP .NET assembly's SessionOptions, TransferOptions, TransferOperationResult, RemoteFileInfo and
// enumerations (WinSCP drives WinSCP.exe, which neither a registry serves nor Mono runs): only the
// options the callers set.
using System;

namespace WinSCP
{
    public enum Protocol
    {
        Sftp,
        Scp,
        Ftp,
        Webdav,
        S3
    }

    public enum FtpSecure
    {
        None,
        Implicit,
        Explicit
    }

    public enum OverwriteMode
    {
        Overwrite
    }

    [Flags]
    public enum EnumerationOptions
    {
        None = 0x00,
        /// <summary>Files of every subfolder too.</summary>
        AllDirectories = 0x01
    }

    public enum SynchronizationMode
    {
        /// <summary>Remote to local: the local folder is brought up to date.</summary>
        Local
    }

    public enum SynchronizationCriteria
    {
        /// <summary>A file is transferred when the source is newer (or, mirroring, different in time).</summary>
        Time = 1
    }

    public sealed class SessionOptions
    {
        public Protocol Protocol { get; set; } = Protocol.Sftp;
        public string HostName { get; set; }
        /// <summary>0 takes the protocol's default port (22, 21 or 990 for implicit FTPS).</summary>
        public int PortNumber { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public FtpSecure FtpSecure { get; set; } = FtpSecure.None;
        /// <summary>
        /// The expected SSH host key, as ScanFingerprint gives it ("ssh-ed25519 255 base64" for
        /// SHA-256, "ssh-rsa 2048 aa:bb:.." for MD5); alternatives apart by ";". An SFTP or SCP
        /// session opens only when the server's key matches it.
        /// </summary>
        public string SshHostKeyFingerprint { get; set; }

        internal bool IsSsh { get { return Protocol == Protocol.Sftp || Protocol == Protocol.Scp; } }

        internal int funcGetPort()
        {
            if (PortNumber > 0) return PortNumber;
            if (IsSsh) return 22;
            return FtpSecure == FtpSecure.Implicit ? 990 : 21;
        }
    }

    public sealed class TransferOptions
    {
        public OverwriteMode OverwriteMode { get; set; } = OverwriteMode.Overwrite;
    }

    /// <summary>The result of PutFiles: the errors of its transfers, which it does not throw.</summary>
    public sealed class TransferOperationResult
    {
        internal readonly System.Collections.Generic.List<Exception> Failures = new System.Collections.Generic.List<Exception>();

        /// <summary>Nothing when every transfer succeeded, else throws the first error.</summary>
        public void Check()
        {
            if (Failures.Count > 0) throw Failures[0];
        }
    }

    public sealed class RemoteFileInfo
    {
        /// <summary>The file name, without its folder.</summary>
        public string Name { get; internal set; }
        internal string FullName;
        internal bool IsDirectory;
        internal DateTime LastWriteTimeUtc;
    }
}
