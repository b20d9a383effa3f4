// Part of the stand-in for WinSCP.Session (WinSCP .NET assembly): SCP through SSH.NET. Files move
// with ScpClient; listing and the other file operations run as shell commands (GNU find, mkdir,
// rm, mv, touch), as WinSCP's SCP mode also works through the remote shell.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Renci.SshNet;

namespace WinSCP
{
    /// <summary>
    /// Lists with GNU find and its -printf option, so the server must have GNU findutils; WinSCP's
    /// SCP mode lists a folder with ls -la and parses that output instead.
    /// </summary>
    internal class clsScpRemote : clsRemote
    {
        private SshClient _Shell;
        private ScpClient _Scp;

        internal clsScpRemote(SessionOptions pOptions) : base(pOptions) { }

        internal override void funcOpen()
        {
            _Shell = new SshClient(funcGetSshConnectionInfo());
            funcCheckHostKey(_Shell);
            _Shell.Connect();
            _Scp = new ScpClient(funcGetSshConnectionInfo());
            funcCheckHostKey(_Scp);
            _Scp.Connect();
        }

        internal override void funcClose()
        {
            _Scp?.Dispose();
            _Shell?.Dispose();
            _Scp = null;
            _Shell = null;
        }

        internal override string funcScanFingerprint(string pAlgorithm)
        {
            return funcScanSshFingerprint(new SshClient(funcGetSshConnectionInfo()), pAlgorithm);
        }

        internal override List<RemoteFileInfo> funcList(string pPath)
        {
            return funcFind(funcRun("find " + funcQuote(pPath) + " -mindepth 1 -maxdepth 1 -printf '%y\\t%T@\\t%p\\n'"));
        }

        internal override RemoteFileInfo funcGetInfo(string pPath)
        {
            SshCommand varCommand = _Shell.RunCommand("find " + funcQuote(pPath) + " -maxdepth 0 -printf '%y\\t%T@\\t%p\\n'");
            return varCommand.ExitStatus == 0 ? funcFind(varCommand.Result).FirstOrDefault() : null;
        }

        internal override void funcMkdir(string pPath) { funcRun("mkdir " + funcQuote(pPath)); }
        internal override void funcRemove(string pPath) { funcRun("rm -r " + funcQuote(pPath)); }
        internal override void funcMove(string pSource, string pTarget) { funcRun("mv -f " + funcQuote(pSource) + " " + funcQuote(pTarget)); }
        internal override void funcUpload(string pLocal, string pRemote) { _Scp.Upload(new FileInfo(pLocal), pRemote); }

        internal override void funcDownload(string pRemote, string pLocal)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pLocal)));
            _Scp.Download(pRemote, new FileInfo(pLocal));
        }

        internal override void funcSetTime(string pRemote, DateTime pUtc)
        {
            long varEpoch = (long)(pUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            funcRun("touch -d @" + varEpoch + " " + funcQuote(pRemote));
        }

        private string funcRun(string pCommand)
        {
            SshCommand varCommand = _Shell.RunCommand(pCommand);
            if (varCommand.ExitStatus != 0) throw new IOException(varCommand.Error.Trim());
            return varCommand.Result;
        }

        /// <summary>Lines "type\tepoch\tpath" of find -printf; type d is a folder.</summary>
        private static List<RemoteFileInfo> funcFind(string pOutput)
        {
            List<RemoteFileInfo> varList = new List<RemoteFileInfo>();
            foreach (string varLine in pOutput.Split('\n').Where(l => l.Length > 0))
            {
                string[] varPart = varLine.Split(new[] { '\t' }, 3);
                double varEpoch = double.Parse(varPart[1], CultureInfo.InvariantCulture);
                varList.Add(new RemoteFileInfo
                {
                    Name = Session.funcRemoteName(varPart[2]),
                    FullName = varPart[2],
                    IsDirectory = varPart[0] == "d",
                    LastWriteTimeUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Math.Floor(varEpoch))
                });
            }
            return varList;
        }

        private static string funcQuote(string pText) { return "'" + pText.Replace("'", "'\\''") + "'"; }
    }
}
