/*
 * Implements the MySQL dialect of the shared database base class. A MySqlConnection is built from
 * the stored connection string, and entity property types map to column types for table creation.
 * Inserts with an identity key get LAST_INSERT_ID appended. Creation date, size and the table list
 * are read from information_schema, limited to the current schema through DATABASE(). Shrinking
 * walks that same table list and runs OPTIMIZE TABLE on each table in turn.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Banco MySQL/MariaDB ("MYSQL") através de MySqlConnector.
    /// </summary>
    public class clsDbaMySql : clsAbsDatabase
    {
        public clsDbaMySql(string pConnectionString, string pDbaGuid) : base("MYSQL", pConnectionString, pDbaGuid) { }

        protected override DbConnection funcCreateConnection()
        {
            return new MySqlConnection(_ConnectionString);
        }

        protected override string funcGetColumnType(ObjFieldBuffer pField)
        {
            // Unwraps Nullable<T> so that, for example, int? maps to the same column type as int.
            Type varType = Nullable.GetUnderlyingType(pField.Property.PropertyType) ?? pField.Property.PropertyType;
            // Identity is checked before the CLR type, so an identity field always becomes BIGINT
            // AUTO_INCREMENT whatever its property type.
            if (pField.IsIdentity) return "BIGINT AUTO_INCREMENT";
            if (varType == typeof(byte[])) return "LONGBLOB";
            if (varType == typeof(double) || varType == typeof(float)) return "DOUBLE";
            if (varType == typeof(decimal)) return "DECIMAL(30,10)";
            // Coluna de chave precisa de tamanho para o índice; a chave inteira cabe nos 3072 bytes (utf8mb4) do InnoDB.
            if (varType == typeof(string) || varType == typeof(DateTime) || varType == typeof(Guid)) return pField.IsKey ? "VARCHAR(" + Math.Min(190, 768 / clsObjectBuffer.funcGet(pField.Property.ReflectedType).KeyList.Count) + ")" : "LONGTEXT";
            // Every remaining column type falls to BIGINT, including int, long, bool, byte, short
            // and enums.
            return "BIGINT";
        }

        protected override string funcGetInsertIdentitySql(string pInsertSql, string pIdentityColumn)
        {
            // The second statement makes the same command return the generated id as its scalar
            // result.
            return pInsertSql + "; SELECT LAST_INSERT_ID();";
        }

        public override string funcGetCreationDate()
        {
            try
            {
                // Uses the oldest table creation time in the schema as the database date, waiting
                // synchronously because the method is not async.
                object varValue = funcEscalarAsync("SELECT MIN(create_time) FROM information_schema.tables WHERE table_schema = DATABASE()").GetAwaiter().GetResult();
                return varValue == null ? string.Empty : Convert.ToDateTime(varValue).ToString(DateFormat);
            }
            catch (Exception)
            {
                // Any failure, including a query error or a value that does not convert, yields an
                // empty string.
                return string.Empty;
            }
        }

        public override async Task<long> funcGetDbaSizeAsync()
        {
            object varValue = await funcEscalarAsync("SELECT SUM(data_length + index_length) FROM information_schema.tables WHERE table_schema = DATABASE()");
            // Converts bytes to whole megabytes by integer division, so 5,500,000 bytes gives 5.
            return varValue == null ? 0 : Convert.ToInt64(varValue) / (1024 * 1024);
        }

        public override async Task<List<clsAbsEngineer.clsDbaTableItemModel>> funcGetTablesAsync()
        {
            // Only base tables are listed, so views are left out; results are sorted by name.
            List<string> varList = await funcQueryAsync<string>("SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE() AND table_type = 'BASE TABLE' ORDER BY table_name");
            return varList.Select(r => new clsAbsEngineer.clsDbaTableItemModel { TableName = r }).ToList();
        }

        public override async Task<List<clsAbsEngineer.clsDbaTableRowSizeModel>> funcGetTableRowSizeAsync()
        {
            // Dividing by 1048576.0 keeps fractional megabytes, and for InnoDB table_rows is an
            // estimate.
            return await funcQueryAsync<clsAbsEngineer.clsDbaTableRowSizeModel>(
                "SELECT table_name AS TableName, table_rows AS TableRows, (data_length + index_length) / 1048576.0 AS TableSize FROM information_schema.tables WHERE table_schema = DATABASE() AND table_type = 'BASE TABLE' ORDER BY table_name");
        }

        public override async Task<clsReturn> funcDatabaseShrinkAsync(bool pReindex = false)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Tables are optimized one after another. The first failure stops the loop and is
                // recorded, ActionDone stays false, and tables already optimized stay so.
                foreach (clsAbsEngineer.clsDbaTableItemModel varTable in await funcGetTablesAsync())
                {
                    // Backticks in the name are doubled to keep the quoted identifier intact.
                    // OPTIMIZE TABLE returns a status result set, which is read through
                    // funcQueryAsync and discarded.
                    await funcQueryAsync<object>("OPTIMIZE TABLE `" + varTable.TableName.Replace("`", "``") + "`");
                }
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
    }
}
