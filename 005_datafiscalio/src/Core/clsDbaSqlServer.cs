/*
 * Covers SQL Server and LocalDB through SqlConnection. Text key columns map to NVARCHAR(450), and
 * CREATE TABLE is guarded by OBJECT_ID. Identity values come back through SCOPE_IDENTITY. Paging
 * uses OFFSET/FETCH and adds a dummy ORDER BY when needed. Creation date, size, tables and
 * per-table rows and sizes come from catalog views. Shrinking can rebuild all indexes first, and
 * the duplicate check looks for IGNORE_DUP_KEY indexes.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Banco SQL Server ("SQLSERVER") ou SQL Server LocalDB ("SQLSRVLOC") através de
    /// System.Data.SqlClient do .NET.
    /// </summary>
    public class clsDbaSqlServer : clsAbsDatabase
    {
        public clsDbaSqlServer(string pDbaType, string pConnectionString, string pDbaGuid) : base(pDbaType, pConnectionString, pDbaGuid) { }

        protected override DbConnection funcCreateConnection()
        {
            return new SqlConnection(_ConnectionString);
        }

        protected override string funcGetColumnType(ObjFieldBuffer pField)
        {
            Type varType = Nullable.GetUnderlyingType(pField.Property.PropertyType) ?? pField.Property.PropertyType;
            // Identity wins over the CLR type, giving an auto-numbered BIGINT starting at 1 with
            // step 1.
            if (pField.IsIdentity) return "BIGINT IDENTITY(1,1)";
            if (varType == typeof(byte[])) return "VARBINARY(MAX)";
            if (varType == typeof(double) || varType == typeof(float)) return "FLOAT";
            if (varType == typeof(decimal)) return "DECIMAL(30,10)";
            // 450 characters of NVARCHAR is 900 bytes, the classic index key size limit, while
            // non-key text gets NVARCHAR(MAX).
            if (varType == typeof(string) || varType == typeof(DateTime) || varType == typeof(Guid)) return pField.IsKey ? "NVARCHAR(450)" : "NVARCHAR(MAX)";
            return "BIGINT";
        }

        protected override string funcGetCreateTableSql(ObjItemBuffer pItem)
        {
            // The guard creates the table only when no user table ('U') of that name exists, so
            // running it again does nothing.
            return "IF OBJECT_ID(N'" + pItem.TableName + "', N'U') IS NULL CREATE TABLE " + pItem.TableName + " (" + funcGetColumnListSql(pItem) + ")";
        }

        protected override string funcGetInsertIdentitySql(string pInsertSql, string pIdentityColumn)
        {
            // SCOPE_IDENTITY returns numeric, so it is cast to BIGINT for the scalar to convert to
            // long. It reads the identity from this scope only, not one set by a trigger.
            return pInsertSql + "; SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";
        }

        /// <summary>OFFSET/FETCH pede ORDER BY; sem ordem, ordena por nada.</summary>
        protected override string funcGetPageClause(int pPageSize, long pStart, bool pHasOrderBy)
        {
            // OFFSET/FETCH requires ORDER BY. Without one, start 20 and size 10 give "ORDER BY
            // (SELECT NULL) OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY ".
            return (pHasOrderBy ? "" : "ORDER BY (SELECT NULL) ") + "OFFSET " + pStart + " ROWS FETCH NEXT " + pPageSize + " ROWS ONLY ";
        }

        public override string funcGetCreationDate()
        {
            try
            {
                // The row for the current database in sys.databases gives the creation date; the
                // call waits synchronously.
                object varValue = funcEscalarAsync("SELECT create_date FROM sys.databases WHERE name = DB_NAME()").GetAwaiter().GetResult();
                return varValue == null ? string.Empty : Convert.ToDateTime(varValue).ToString(DateFormat);
            }
            catch (Exception)
            {
                // Any failure gives an empty string.
                return string.Empty;
            }
        }

        public override async Task<long> funcGetDbaSizeAsync()
        {
            // Size is counted in 8 KB pages across data and log files. For example, 1280 pages × 8
            // / 1024 = 10 MB by integer division. The BIGINT cast keeps the SUM from overflowing
            // int.
            object varValue = await funcEscalarAsync("SELECT SUM(CAST(size AS BIGINT)) * 8 / 1024 FROM sys.database_files");
            return varValue == null ? 0 : Convert.ToInt64(varValue);
        }

        public override async Task<List<clsAbsEngineer.clsDbaTableItemModel>> funcGetTablesAsync()
        {
            List<string> varList = await funcQueryAsync<string>("SELECT name FROM sys.tables ORDER BY name");
            return varList.Select(r => new clsAbsEngineer.clsDbaTableItemModel { TableName = r }).ToList();
        }

        public override async Task<List<clsAbsEngineer.clsDbaTableRowSizeModel>> funcGetTableRowSizeAsync()
        {
            // Rows are counted only from index_id 0 (heap) or 1 (clustered), so nonclustered
            // indexes do not multiply them. Size sums reserved pages of every index, in megabytes.
            return await funcQueryAsync<clsAbsEngineer.clsDbaTableRowSizeModel>(
                "SELECT t.name AS TableName, SUM(CASE WHEN s.index_id IN (0, 1) THEN s.row_count ELSE 0 END) AS TableRows, "
                + "SUM(s.reserved_page_count) * 8 / 1024.0 AS TableSize FROM sys.tables t JOIN sys.dm_db_partition_stats s ON s.object_id = t.object_id "
                + "GROUP BY t.name ORDER BY t.name");
        }

        public override async Task<clsReturn> funcDatabaseShrinkAsync(bool pReindex = false)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // With pReindex, sp_MSforeachtable puts each table name in place of "?" and
                // rebuilds all its indexes before the shrink.
                if (pReindex) await funcExecuteNonQueryAsync("EXEC sp_MSforeachtable 'ALTER INDEX ALL ON ? REBUILD'");
                // Database id 0 means the current database.
                await funcExecuteNonQueryAsync("DBCC SHRINKDATABASE (0)");
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                // The first failure stops the sequence and is returned, with ActionDone left
                // false.
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>SQL Server ignora duplicadas só na tabela cuja chave tem IGNORE_DUP_KEY.</summary>
        public override async Task<bool> funcHasIgnoreDuplicAsync(string pTableName)
        {
            // The table name goes as the @table parameter. An unknown name makes OBJECT_ID NULL,
            // the count 0 and the result false. Any index with the option is enough.
            object varValue = await funcEscalarAsync("SELECT COUNT(*) FROM sys.indexes WHERE object_id = OBJECT_ID(@table) AND ignore_dup_key = 1", new { table = pTableName });
            return Convert.ToInt64(varValue) > 0;
        }
    }
}
