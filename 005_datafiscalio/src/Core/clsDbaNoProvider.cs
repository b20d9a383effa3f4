/*
 * Handles database types that have no provider here, keeping the type text given by the caller.
 * Opening a connection, mapping columns, reading identity, size and tables all throw
 * NotSupportedException carrying the funcGetMessage text. Creation date, shrink and the duplicate
 * check return values instead: an empty string, a clsReturn holding the message as an error, and
 * false. The paging overrides still produce Oracle and SQL Anywhere syntax, so paged SQL text
 * built for those types keeps the right dialect.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Tipo de banco sem provedor neste ambiente (ORACLE, SYBASE, SAPHANA ou um tipo
    /// desconhecido): funcOpenAsync devolve o erro, e as outras operações o lançam.
    /// </summary>
    public class clsDbaNoProvider : clsAbsDatabase
    {
        public clsDbaNoProvider(string pDbaType, string pConnectionString, string pDbaGuid) : base(pDbaType, pConnectionString, pDbaGuid) { }

        /// <summary>A mensagem de erro do tipo sem provedor.</summary>
        public string funcGetMessage()
        {
            // A null or empty type shows as "(vazio)" in the message.
            return "Tipo de banco de dados " + (string.IsNullOrEmpty(_DbaType) ? "(vazio)" : _DbaType) + " não tem provedor neste ambiente.";
        }

        protected override DbConnection funcCreateConnection()
        {
            // Every connection attempt ends here with the same message.
            throw new NotSupportedException(funcGetMessage());
        }

        protected override string funcGetColumnType(ObjFieldBuffer pField) { throw new NotSupportedException(funcGetMessage()); }

        protected override string funcGetInsertIdentitySql(string pInsertSql, string pIdentityColumn) { throw new NotSupportedException(funcGetMessage()); }

        /// <summary>
        /// Returns an empty string rather than throwing, the same result the other dialects give
        /// when the date cannot be read.
        /// </summary>
        public override string funcGetCreationDate() { return string.Empty; }

        public override Task<long> funcGetDbaSizeAsync() { throw new NotSupportedException(funcGetMessage()); }

        public override Task<List<clsAbsEngineer.clsDbaTableItemModel>> funcGetTablesAsync() { throw new NotSupportedException(funcGetMessage()); }

        public override Task<List<clsAbsEngineer.clsDbaTableRowSizeModel>> funcGetTableRowSizeAsync() { throw new NotSupportedException(funcGetMessage()); }

        public override Task<clsReturn> funcDatabaseShrinkAsync(bool pReindex = false)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            varclsReturnFunc.AddError(funcGetMessage());
            // The error is returned in an already completed task, so callers get a result, not an
            // exception.
            return Task.FromResult(varclsReturnFunc);
        }

        /// <summary>
        /// False means these types never report a table that ignores duplicate keys.
        /// </summary>
        public override Task<bool> funcHasIgnoreDuplicAsync(string pTableName) { return Task.FromResult(false); }

        /// <summary>A paginação do dialeto, para o texto de funcGetSqlPage.</summary>
        protected override string funcGetPageClause(int pPageSize, long pStart, bool pHasOrderBy)
        {
            // Worked example: page size 50 and start 100 give "OFFSET 100 ROWS FETCH NEXT 50 ROWS
            // ONLY " with a trailing space.
            if (clsFunction.IsEqual(_DbaType, "ORACLE", true)) return "OFFSET " + pStart + " ROWS FETCH NEXT " + pPageSize + " ROWS ONLY ";
            // SYBASE pages at the start of the SELECT instead, so its trailing clause is empty.
            if (clsFunction.IsEqual(_DbaType, "SYBASE", true)) return string.Empty;
            // Every other type uses the base clause.
            return base.funcGetPageClause(pPageSize, pStart, pHasOrderBy);
        }

        /// <summary>SYBASE (SQL Anywhere) pagina no começo do SELECT.</summary>
        protected override string funcGetSelectStart(int pPageSize, long pStart)
        {
            // START AT counts from 1, hence pStart + 1: page size 50 and start 100 give "SELECT
            // TOP 50 START AT 101 ".
            if (clsFunction.IsEqual(_DbaType, "SYBASE", true)) return "SELECT TOP " + pPageSize + " START AT " + (pStart + 1) + " ";
            return base.funcGetSelectStart(pPageSize, pStart);
        }
    }
}
