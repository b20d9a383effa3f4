namespace util.fiscal.io
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Security.Principal;

    /// <summary>
    /// Pastas e arquivos de trabalho do programa. Todas ficam sob a pasta base (BaseFolder):
    /// Temp, Zipped, Tracer, FtpCache, CloudSync, ChannelSync, Plugins, Certificates e as pastas por filial.
    /// </summary>
    public class clsFileManager
    {
        /// <summary>
        /// Pasta base do programa. Padrão: "fiscal.io" na pasta comum de dados de aplicativos
        /// (ou na do usuário quando aquela não aceita gravação); o host pode trocá-la.
        /// </summary>
        public static string BaseFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_BaseFolder)) _BaseFolder = funcGetDefaultBaseFolder();
                return _BaseFolder;
            }
            set { _BaseFolder = value; }
        }
        private static string _BaseFolder;

        private static string funcGetDefaultBaseFolder()
        {
            string varCommon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "fiscal.io");
            if (funcCanWrite(varCommon)) return varCommon;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fiscal.io");
        }

        private static bool funcCanWrite(string pFolder)
        {
            try
            {
                Directory.CreateDirectory(pFolder);
                string varProbe = Path.Combine(pFolder, "." + Guid.NewGuid().ToString("N"));
                File.WriteAllText(varProbe, "");
                File.Delete(varProbe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Nomes das pastas temporárias (fora do cálculo de tamanho e da cópia de segurança)
        /// </summary>
        private static readonly string[] _TempFolderNames = { "Temp", "Zipped", "Tracer", "FtpCache", "CloudSync" };

        /// <summary>
        /// Pasta base ou uma subpasta dela (criada se não existir), sem separador no fim
        /// </summary>
        /// <param name="pFolder">Subpasta ("Temp", "Zipped", "Tracer", CNPJ da filial...); vazio = a pasta base</param>
        public string funcGetFolderPath(string pFolder = "")
        {
            string varPath = BaseFolder;
            if (!string.IsNullOrWhiteSpace(pFolder)) varPath = Path.Combine(varPath, clsFunction.funcFixFilePath(pFolder).Trim(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(varPath);
            return varPath.TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Pasta temporária do programa
        /// </summary>
        public string funcGetTemporaryFolder()
        {
            return funcGetFolderPath("Temp");
        }

        /// <summary>
        /// Pastas temporárias, com caminho completo
        /// </summary>
        /// <param name="pNoEndSeparator">true = sem separador no fim; false = terminadas com o separador</param>
        public List<string> funcTempFolderList(bool pNoEndSeparator)
        {
            return _TempFolderNames.Select(r => funcGetFolderPath(r) + (pNoEndSeparator ? "" : Path.DirectorySeparatorChar.ToString())).ToList();
        }

        /// <summary>
        /// Pasta de onde a sincronização com a nuvem envia os arquivos (destino da cópia de segurança "CLOUD")
        /// </summary>
        public string funcGetCloudSyncFolder()
        {
            return funcGetFolderPath("CloudSync");
        }

        /// <summary>
        /// Pasta local de sincronização de um canal
        /// </summary>
        public string funcGetChannelSyncFolder(string pChannelId)
        {
            return funcGetFolderPath(Path.Combine("ChannelSync", clsFunction.funcClearFolderCaracter(pChannelId)));
        }

        /// <summary>
        /// Arquivo de guarda dos certificados de um banco de dados (um por GUID de banco)
        /// </summary>
        public string funcGetCertBufferFile(string pDbaGuid)
        {
            return Path.Combine(funcGetFolderPath("Certificates"), clsFunction.funcClearFolderCaracter(pDbaGuid) + ".json");
        }

        /// <summary>
        /// Arquivo temporário com a lista de configurações (bancos) do usuário
        /// </summary>
        public string funcGetTempConfigFile()
        {
            return Path.Combine(funcGetTemporaryFolder(), "ConfigList.json");
        }

        /// <summary>
        /// Arquivo de teste para validar a gravação num destino (FTP, nuvem): criado na pasta temporária
        /// </summary>
        public string funcGetFiscalFile()
        {
            string varFile = Path.Combine(funcGetTemporaryFolder(), "fiscal.io.txt");
            File.WriteAllText(varFile, "fiscal.io " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
            return varFile;
        }

        /// <summary>
        /// Caminho de um arquivo na pasta dos executáveis do programa
        /// </summary>
        public string funcGetSrvPathFile(string pFileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pFileName ?? "");
        }

        /// <summary>
        /// Programas instalados na máquina separados por ";" (Windows: registro de desinstalação; demais: vazio)
        /// </summary>
        public string funcGetSoftwareList()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return string.Empty;
            var varList = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var varKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (varKey == null) return string.Empty;
                foreach (string varName in varKey.GetSubKeyNames())
                {
                    using (var varItem = varKey.OpenSubKey(varName))
                    {
                        string varDisplay = Convert.ToString(varItem?.GetValue("DisplayName"));
                        if (!clsFunction.IsEmpty(varDisplay)) varList.Add(varDisplay.Trim());
                    }
                }
            }
            return string.Join(";", varList);
        }

        /// <summary>
        /// Verifica se a pasta aceita leitura e gravação
        /// </summary>
        /// <param name="pFolder">Pasta</param>
        /// <param name="pCreate">true = cria a pasta quando não existe</param>
        public bool funcHasAccessToReadWrite(string pFolder, bool pCreate)
        {
            if (string.IsNullOrWhiteSpace(pFolder)) return false;
            if (!Directory.Exists(pFolder) && !pCreate) return false;
            if (!funcCanWrite(pFolder)) return false;
            try
            {
                Directory.GetFiles(pFolder);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Dá controle total da pasta aos usuários da máquina (Windows); onde a ACL não existe, libera
        /// leitura e gravação pelos atributos do arquivo
        /// </summary>
        public bool funcSetRuleFullControl(string pFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pFolder) || !Directory.Exists(pFolder)) return false;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    var varInfo = new DirectoryInfo(pFolder);
                    DirectorySecurity varSecurity = varInfo.GetAccessControl();
                    varSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                        FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    varInfo.SetAccessControl(varSecurity);
                }
                foreach (string varFile in Directory.GetFiles(pFolder))
                {
                    File.SetAttributes(varFile, File.GetAttributes(varFile) & ~FileAttributes.ReadOnly);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
