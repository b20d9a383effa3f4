/*
 * Connects through OLE DB when the type is "OLEDCON" (case-insensitive) and through ODBC
 * otherwise. Because the dialect behind the driver is unknown, it uses portable column types and a
 * plain CREATE TABLE, and it refuses to return identity values. Tables come from the connection's
 * schema collection, and rows are counted with one COUNT(*) per table. Size is reported as zero
 * and shrinking as a warning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Banco por ODBC ("ODBCCON") ou OLE DB ("OLEDCON"), com os provedores do .NET. O dialeto
    /// do banco por trás não é conhecido: consultas e paginação LIMIT/OFFSET; sem tamanho.
    /// </summary>
    public class clsDbaOdbc : clsAbsDatabase
    {
        public clsDbaOdbc(string pDbaType, string pConnectionString, string pDbaGuid) : base(pDbaType, pConnectionString, pDbaGuid) { }

        protected override DbConnection funcCreateConnection()
        {
            if (clsFunction.IsEqual(_DbaType, "OLEDCON", true)) return new OleDbConnection(_ConnectionString);
            return new OdbcConnection(_ConnectionString);
        }

        protected override string funcGetColumnType(ObjFieldBuffer pField)
        {
            Type varType = Nullable.GetUnderlyingType(pField.Property.PropertyType) ?? pField.Property.PropertyType;
            // There is no identity branch: an identity property maps by its CLR type like any
            // other field.
            if (varType == typeof(byte[])) return "BLOB";
            // Decimal shares the floating type with double and float here.
            if (varType == typeof(double) || varType == typeof(float) || varType == typeof(decimal)) return "DOUBLE PRECISION";
            // Key and non-key text columns alike become VARCHAR(4000).
            if (varType == typeof(string) || varType == typeof(DateTime) || varType == typeof(Guid)) return "VARCHAR(4000)";
            return "BIGINT";
        }

        protected override string funcGetCreateTableSql(ObjItemBuffer pItem)
        {
            // Unlike the SQL Server form, there is no existence guard in this statement.
            return "CREATE TABLE " + pItem.TableName + " (" + funcGetColumnListSql(pItem) + ")";
        }

        protected override string funcGetInsertIdentitySql(string pInsertSql, string pIdentityColumn)
        {
            // Any insert that must read back an identity key fails here with the type named in the
            // message.
            throw new NotSupportedException("Tipo de banco de dados " + _DbaType + " não devolve a coluna identidade.");
        }

        public override string funcGetCreationDate() { return string.Empty; }

        public override Task<long> funcGetDbaSizeAsync() { return Task.FromResult(0L); }

        public override async Task<List<clsAbsEngineer.clsDbaTableItemModel>> funcGetTablesAsync()
        {
            // The columns of the "Tables" schema collection vary by driver, which is why the
            // filter below checks for TABLE_TYPE first.
            DbConnection varConnection = await funcGetOpenConnectionAsync();
            DataTable varTable = varConnection.GetSchema("Tables");
            // When the driver gives no TABLE_TYPE column, every row is kept. Otherwise only rows
            // typed "TABLE" (case-insensitive) remain, dropping types such as "VIEW" or "SYSTEM
            // TABLE".
            return varTable.Rows.Cast<DataRow>()
                .Where(r => !varTable.Columns.Contains("TABLE_TYPE") || clsFunction.IsEqual(Convert.ToString(r["TABLE_TYPE"]), "TABLE", true))
                .Select(r => new clsAbsEngineer.clsDbaTableItemModel { TableName = Convert.ToString(r["TABLE_NAME"]) }).ToList();
        }

        public override async Task<List<clsAbsEngineer.clsDbaTableRowSizeModel>> funcGetTableRowSizeAsync()
        {
            List<clsAbsEngineer.clsDbaTableRowSizeModel> varList = new List<clsAbsEngineer.clsDbaTableRowSizeModel>();
            foreach (clsAbsEngineer.clsDbaTableItemModel varTable in await funcGetTablesAsync())
            {
                // Runs one scalar query per table, sequentially.
                long varRows = Convert.ToInt64(await funcEscalarAsync("SELECT COUNT(*) FROM " + varTable.TableName));
                // The row count is stored as TableSize too, for lack of a real size.
                varList.Add(new clsAbsEngineer.clsDbaTableRowSizeModel { TableName = varTable.TableName, TableRows = varRows, TableSize = varRows });
            }
            return varList;
        }

        public override Task<clsReturn> funcDatabaseShrinkAsync(bool pReindex = false)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // Reported as a warning, not an error, and ActionDone is left at its default.
            varclsReturnFunc.AddWarn("Tipo de banco de dados " + _DbaType + " não tem compactação por aqui.");
            return Task.FromResult(varclsReturnFunc);
        }

        public override Task<bool> funcHasIgnoreDuplicAsync(string pTableName) { return Task.FromResult(false); }
    }
}
