/*
 * Contract that builds SQL text from a clsAbsDataFilter, giving condition strings for totals and
 * lists and a select statement, plus resume queries by feature type; funcGetSqlStrResume is the
 * only synchronous member.
 */
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intSqlHandler
    {
        Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter);
        Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter);
        string funcGetSqlStrResume(string varFeatType);
        Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter);
        Task<clsReturn> funcResumeAsync(string pFeatType);
        Task<clsReturn> funcResumeAsync(clsAbsDataFilter pclsDataFilter, string pFeatType);
    }
}
