using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mono.Data.Sqlite;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Banco local SQLite ("SQLLITE") através de Mono.Data.Sqlite.
    /// </summary>
    public class clsDbaSqlite : clsAbsDatabase
    {
        public clsDbaSqlite(string pConnectionString, string pDbaGuid) : base("SQLLITE", pConnectionString, pDbaGuid) { }

        /// <summary>O arquivo do banco (Data Source da string de conexão).</summary>
        public string funcGetFilePath()
        {
            // Parses the connection string to read its Data Source.
            SqliteConnectionStringBuilder varBuilder = new SqliteConnectionStringBuilder(_ConnectionString);
            return varBuilder.DataSource;
        }

        protected override DbConnection funcCreateConnection()
        {
            string varFile = funcGetFilePath();
            // Empty paths and ":memory:" have no file on disk, so no folder is made.
            if (!string.IsNullOrEmpty(varFile) && varFile != ":memory:")
            {
                // A relative path is resolved against the current directory. CreateDirectory does
                // nothing when the folder exists.
                string varFolder = Path.GetDirectoryName(Path.GetFullPath(varFile));
                if (!string.IsNullOrEmpty(varFolder)) Directory.CreateDirectory(varFolder);
            }
            return new SqliteConnection(_ConnectionString);
        }

        protected override string funcGetColumnType(ObjFieldBuffer pField)
        {
            Type varType = Nullable.GetUnderlyingType(pField.Property.PropertyType) ?? pField.Property.PropertyType;
            // SQLite accepts AUTOINCREMENT only on an INTEGER PRIMARY KEY, so the column declares
            // its own primary key.
            if (pField.IsIdentity) return "INTEGER PRIMARY KEY AUTOINCREMENT";
            if (varType == typeof(byte[])) return "BLOB";
            // These map to SQLite's storage classes; decimal shares REAL with double and float.
            if (varType == typeof(double) || varType == typeof(float) || varType == typeof(decimal)) return "REAL";
            if (varType == typeof(string) || varType == typeof(DateTime) || varType == typeof(Guid)) return "TEXT";
            return "INTEGER";
        }

        /// <summary>
        /// Returns true because the identity column type above already declares PRIMARY KEY.
        /// </summary>
        protected override bool funcIdentityIsPrimaryKey() { return true; }

        protected override string funcGetInsertIdentitySql(string pInsertSql, string pIdentityColumn)
        {
            // last_insert_rowid belongs to the connection, so it must run in the same command as
            // the insert.
            return pInsertSql + "; SELECT last_insert_rowid();";
        }

        public override string funcGetCreationDate()
        {
            string varFile = funcGetFilePath();
            // A missing file gives an empty string.
            if (string.IsNullOrEmpty(varFile) || !File.Exists(varFile)) return string.Empty;
            // This is the file's local creation time, not anything stored inside the database.
            return File.GetCreationTime(varFile).ToString(DateFormat);
        }

        public override async Task<long> funcGetDbaSizeAsync()
        {
            long varPages = Convert.ToInt64(await funcEscalarAsync("PRAGMA page_count"));
            long varPageSize = Convert.ToInt64(await funcEscalarAsync("PRAGMA page_size"));
            // For example, 2560 pages × 4096 bytes = 10,485,760 bytes, which is 10 MB by integer
            // division.
            return varPages * varPageSize / (1024 * 1024);
        }

        public override async Task<List<clsAbsEngineer.clsDbaTableItemModel>> funcGetTablesAsync()
        {
            // Excludes SQLite's internal tables, such as sqlite_sequence, which AUTOINCREMENT
            // creates.
            List<string> varList = await funcQueryAsync<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name");
            return varList.Select(r => new clsAbsEngineer.clsDbaTableItemModel { TableName = r }).ToList();
        }

        /// <summary>
        /// Linhas de cada tabela; o tamanho vem de dbstat quando o SQLite o tem, senão das linhas
        /// (quem chama reparte o tamanho do banco na proporção).
        /// </summary>
        public override async Task<List<clsAbsEngineer.clsDbaTableRowSizeModel>> funcGetTableRowSizeAsync()
        {
            List<clsAbsEngineer.clsDbaTableRowSizeModel> varList = new List<clsAbsEngineer.clsDbaTableRowSizeModel>();
            // Case-insensitive, so dbstat names match the table names whatever their case.
            Dictionary<string, decimal> varSizeList = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // dbstat exists only when SQLite is built with it, and a failing query goes to the
                // catch. It groups by b-tree name, so each index is its own entry, and only
                // entries named like a table are used below.
                foreach (IDictionary<string, object> varRow in (await funcQueryAsync<object>("SELECT name, SUM(pgsize) AS tsize FROM dbstat GROUP BY name")).Cast<IDictionary<string, object>>())
                {
                    varSizeList[Convert.ToString(varRow["name"])] = Convert.ToDecimal(varRow["tsize"]) / (1024m * 1024m);
                }
            }
            catch (Exception)
            {
                // Clears any partial results so every table falls back to row counts alike.
                varSizeList.Clear();
            }
            foreach (clsAbsEngineer.clsDbaTableItemModel varTable in await funcGetTablesAsync())
            {
                // Double quotes in the name are doubled inside the quoted identifier.
                long varRows = Convert.ToInt64(await funcEscalarAsync("SELECT COUNT(*) FROM \"" + varTable.TableName.Replace("\"", "\"\"") + "\""));
                decimal varSize;
                // Without a dbstat entry, rows stand as the weight: 1200 rows give TableSize 1200.
                if (!varSizeList.TryGetValue(varTable.TableName, out varSize)) varSize = varRows;
                varList.Add(new clsAbsEngineer.clsDbaTableRowSizeModel { TableName = varTable.TableName, TableRows = varRows, TableSize = varSize });
            }
            return varList;
        }

        public override async Task<clsReturn> funcDatabaseShrinkAsync(bool pReindex = false)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pReindex) await funcExecuteNonQueryAsync("REINDEX");
                // VACUUM rebuilds the file and returns its free pages; when asked, REINDEX runs
                // before it.
                await funcExecuteNonQueryAsync("VACUUM");
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                // A failure in either step is returned in the result, with ActionDone left false.
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
    }
}
