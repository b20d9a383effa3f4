using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Fábrica dos bancos de dados: o banco do programa (configurado uma vez pelo processo,
    /// p. ex. com os valores /DBATYPE, /DBACONSTR, /DBANAME, /DBADESC e /DBAGUID da linha de
    /// comando do serviço) e os bancos dos ERPs (ExtSyst). Sem configuração, o banco do programa
    /// é um SQLite local na pasta de dados do usuário.
    /// </summary>
    public class clsDbaFactory
    {
        #region DECLARATION
        private static readonly object _Lock = new object();
        private static string _DbaType;
        private static string _DbaCStr;
        private static string _DbaName;
        private static string _DbaDesc;
        private static string _DbaGuid;
        #endregion

        /// <summary>
        /// Define o banco do programa. pDbaCStr é a string de conexão já decifrada; valores
        /// vazios ficam com o padrão (SQLLITE na pasta de dados do usuário, nome e GUID tirados
        /// da string de conexão).
        /// </summary>
        public static void funcSetDba(string pDbaType, string pDbaCStr, string pDbaName = "", string pDbaDesc = "", string pDbaGuid = "")
        {
            lock (_Lock)
            {
                _DbaType = clsFunction.IsEmpty(pDbaType) ? null : pDbaType.Trim().ToUpper();
                _DbaCStr = clsFunction.IsEmpty(pDbaCStr) ? null : pDbaCStr.Trim();
                _DbaName = clsFunction.IsEmpty(pDbaName) ? null : pDbaName.Trim();
                _DbaDesc = clsFunction.IsEmpty(pDbaDesc) ? null : pDbaDesc.Trim();
                _DbaGuid = clsFunction.IsEmpty(pDbaGuid) ? null : pDbaGuid.Trim();
            }
        }

        /// <summary>O banco do programa.</summary>
        public Task<intDatabase> funcGetClassAsync()
        {
            return Task.FromResult(funcGetClass(funcGetDbaType(), funcGetDbaCStr(), funcGetDbaGuid()));
        }

        /// <summary>
        /// O banco de um ERP: tipo ExtSyst.DbaType e string de conexão ExtSyst.DbaConStr; o GUID
        /// é o ID do ExtSyst.
        /// </summary>
        public Task<intDatabase> funcGetClassAsync(ExtSyst pclsExtSyst)
        {
            if (pclsExtSyst == null) throw new ArgumentNullException(nameof(pclsExtSyst));
            return Task.FromResult(funcGetClass(pclsExtSyst.DbaType, pclsExtSyst.DbaConStr, pclsExtSyst.ID));
        }

        /// <summary>A classe do provedor do tipo de banco (sem provedor: clsDbaNoProvider, cujo open devolve o erro).</summary>
        public static intDatabase funcGetClass(string pDbaType, string pDbaCStr, string pDbaGuid)
        {
            string varType = (pDbaType ?? string.Empty).Trim().ToUpper();
            switch (varType)
            {
                case "SQLLITE": return new clsDbaSqlite(pDbaCStr, pDbaGuid);
                case "POSTGRESQL": return new clsDbaPostgres(pDbaCStr, pDbaGuid);
                case "MYSQL": return new clsDbaMySql(pDbaCStr, pDbaGuid);
                case "SQLSERVER":
                case "SQLSRVLOC": return new clsDbaSqlServer(varType, pDbaCStr, pDbaGuid);
                case "FIREBIRD": return new clsDbaFirebird(pDbaCStr, pDbaGuid);
                case "ODBCCON":
                case "OLEDCON": return new clsDbaOdbc(varType, pDbaCStr, pDbaGuid);
                default: return new clsDbaNoProvider(varType, pDbaCStr, pDbaGuid);
            }
        }

        /// <summary>Tipo do banco do programa (SQLLITE se não foi definido).</summary>
        public string funcGetDbaType()
        {
            return _DbaType ?? "SQLLITE";
        }

        /// <summary>String de conexão (decifrada) do banco do programa.</summary>
        public string funcGetDbaCStr()
        {
            if (_DbaCStr != null) return _DbaCStr;
            string varFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "fiscal.io");
            return "Data Source=" + Path.Combine(varFolder, "fiscalio.sqlite");
        }

        /// <summary>Nome do banco: o definido, ou o Database/Initial Catalog (arquivo, no SQLite) da string de conexão.</summary>
        public string funcGetDbaName()
        {
            if (_DbaName != null) return _DbaName;
            string varName = funcGetCStrValue(funcGetDbaCStr(), "Database", "Initial Catalog", "AttachDbFilename", "Data Source");
            if (clsFunction.IsEqual(funcGetDbaType(), "SQLLITE", true) || varName.Contains(Path.DirectorySeparatorChar) || varName.Contains('\\'))
            {
                varName = Path.GetFileNameWithoutExtension(varName.Replace('\\', Path.DirectorySeparatorChar));
            }
            return varName;
        }

        /// <summary>Descrição do banco: a definida, ou o nome.</summary>
        public string funcGetDbaDesc()
        {
            return _DbaDesc ?? funcGetDbaName();
        }

        /// <summary>GUID do banco: o definido, ou um GUID fixo tirado do tipo e da string de conexão.</summary>
        public string funcGetDbaGuid()
        {
            if (_DbaGuid != null) return _DbaGuid;
            using (MD5 varMd5 = MD5.Create())
            {
                byte[] varHash = varMd5.ComputeHash(Encoding.UTF8.GetBytes(funcGetDbaType() + "|" + funcGetDbaCStr()));
                return new Guid(varHash).ToString().ToUpper();
            }
        }

        /// <summary>Banco local: SQLite ou SQL Server LocalDB.</summary>
        public bool funcIsLocalDba()
        {
            return clsFunction.IsEqual(funcGetDbaType(), "SQLLITE", "SQLSRVLOC", true);
        }

        /// <summary>Banco em nuvem: não é local e o servidor não é esta máquina.</summary>
        public bool IsDbCloud()
        {
            if (funcIsLocalDba()) return false;
            string varHost = funcGetCStrValue(funcGetDbaCStr(), "Server", "Host", "Data Source", "Address", "Addr").Trim();
            varHost = varHost.Split(',', ';')[0];
            if (varHost.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) varHost = varHost.Substring(4);
            varHost = varHost.Split('\\')[0].Trim();
            if (varHost == string.Empty) return false;
            string[] varLocalList = { "localhost", "127.0.0.1", "::1", ".", "(local)", "(localdb)", Environment.MachineName };
            return !varLocalList.Any(r => string.Equals(r, varHost, StringComparison.OrdinalIgnoreCase));
        }

        private static string funcGetCStrValue(string pCStr, params string[] pKeyList)
        {
            try
            {
                DbConnectionStringBuilder varBuilder = new DbConnectionStringBuilder { ConnectionString = pCStr };
                foreach (string varKey in pKeyList)
                {
                    object varValue;
                    if (varBuilder.TryGetValue(varKey, out varValue) && !clsFunction.IsEmpty(Convert.ToString(varValue))) return Convert.ToString(varValue);
                }
            }
            catch (ArgumentException)
            {
            }
            return string.Empty;
        }
    }
}
