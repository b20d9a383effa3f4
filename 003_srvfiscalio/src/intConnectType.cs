/*
 * Contract for a database connection that runs a sync, optionally over a given document list,
 * keeps string pointers for the filial, for inbound and outbound data and for each table, and
 * reports flags for field naming, table prefixes and case-sensitive collation.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intConnectType
    {
        bool funcHasFilialSync();
        bool funcHasInOutSync();

        Task<clsReturn> funcExecuteAsync(List<Document> pDocList);
        Task<clsReturn> funcExecuteAsync();
        Task<string> funcGetFilialPointerAsync();
        Task<string> funcGetDFeInPointerAsync();
        Task<string> funcGetDFeOutPointerAsync();
        Task<string> funcGetDFePointerAsync(string pTable);

        /// <summary>
        /// The pointer setters report success as a bool rather than as a clsReturn.
        /// </summary>
        Task<bool> funcSetFilialPointerAsync(string pPointer);
        Task<bool> funcSetDFeInPointerAsync(string pPointer);
        Task<bool> funcSetDFeOutPointerAsync(string pPointer);
        Task<bool> funcSetDFePointerAsync(string pTable, string pPointer);
        bool funcHasNFeFieldName();
        bool funcHasCTeFieldName();
        bool funcHasTablePrefixName();
        bool funcHasCaseSensitiveCollation();
    }
}
