/*
 * Runs summary (quantity and value) queries and builds column lists for the report table services
 * that derive from this class. Each subclass supplies the summary SQL and two WHERE builders, and
 * funcResumeAsync joins them and runs the query. The string overload loads the filial list into a
 * private filter and then calls the filter overload. That overload uses the total condition when
 * the feature type contains "LOCK" and the list condition otherwise. funcProcessDocColumnNamesSync
 * builds a two-table select list and caches it in a static dictionary shared by every subclass.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Collections.Generic;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public abstract class clsSrvAbsTabData
    {
        /// <summary>
        /// Concrete, empty subclass so that the string overload of funcResumeAsync can create the
        /// abstract filter.
        /// </summary>
        private class intclsDataFilter : clsAbsDataFilter { }

        private class clsIntDataFilter : clsAbsDataFilter { }

        /// <summary>
        /// Set by subclass constructors; IsMe compares the caller's identifier with it through
        /// clsFunction.IsEqual.
        /// </summary>
        protected string _FeatExtIdent = null;

        protected clsDFeCodes _clsDFeCodes = new clsDFeCodes();

        public abstract string funcGetSqlStrResume(string pFeatType);

        public bool IsMe(string pFeatExtIdent)
        {
            return clsFunction.IsEqual(pFeatExtIdent, _FeatExtIdent);
        }

        public async Task<clsReturn> funcResumeAsync(string pFeatType)
        {
            intclsDataFilter varclsDataFilter = new intclsDataFilter();

            // The list is stored as FilialList before delegating, so the resume runs over the
            // filials that clsDataFilial returns.
            List<FilialView> varlistFilial = await new clsDataFilial().funcGetListAsync(true, false);
            varclsDataFilter.FilialList = varlistFilial;

            return await funcResumeAsync(varclsDataFilter, pFeatType);
        }

        public async Task<clsReturn> funcResumeAsync(clsAbsDataFilter pclsDataFilter, string pFeatType)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Each early return hands back a clsReturn with no value and no exception, so
                // callers find no ObjQtdVlr entry.
                if (pclsDataFilter == null) { return varclsReturnFunc; }
                
                string varTabName = clsFunction.funcGetValue(pFeatType, "");
                if (clsFunction.IsEmpty(varTabName)) { return varclsReturnFunc; }

                string varSqlQuery = funcGetSqlStrResume(varTabName);
                if (clsFunction.IsEmpty(varSqlQuery)) { return varclsReturnFunc; }

                string varclsSqlWhereClause = string.Empty;
                // Example: a feature type containing "LOCK" takes funcGetSqlConditionTotalAsync,
                // and any other takes the list builder; the three subclasses here return
                // string.Empty from the total builder.
                if (clsFunction.Contains(pFeatType, "LOCK")) { varclsSqlWhereClause = await funcGetSqlConditionTotalAsync(pclsDataFilter); }
                else { varclsSqlWhereClause = await funcGetSqlConditionListAsync(pclsDataFilter); }
                if (!clsFunction.IsEmpty(varclsSqlWhereClause)) { varSqlQuery += " WHERE " + varclsSqlWhereClause; }

                // The full SQL is passed to clsDataDoc together with "Quant" and "Value", and the
                // result is stored under the key ObjQtdVlr.
                DataResume varclsDataResume = await new clsDataDoc().funcGetQuantValueByFullSqlAsync("Quant", "Value", varSqlQuery);
                varclsReturnFunc.AddValue(new clsValue("ObjQtdVlr", varclsDataResume));
            }
            catch (Exception ex)
            {
                // Failures are recorded on the returned object instead of being thrown, so callers
                // must check it for exceptions.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        public abstract Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter);
        public abstract Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter);                    

        /// <summary>
        /// Static, so the cache is shared across all instances, subclasses and threads; key
        /// example: T = Document and E = DocItem give "select-documentdocitem".
        /// </summary>
        protected static ConcurrentDictionary<string, string> _clsSelect = new ConcurrentDictionary<string, string>();
        public string funcProcessDocColumnNamesSync<T, E>()
        {
            string varTableName01 = typeof(T).Name.ToLower();
            string varTableName02 = typeof(E).Name.ToLower();
            
            string varPropName = "select-" + varTableName01 + varTableName02;
            _clsSelect.TryGetValue(varPropName, out string varRes);

            // A cached string is returned as is, while a missing or empty entry falls through and
            // is rebuilt. Two threads can both rebuild it; they produce the same text and the
            // later write remains.
            if (!string.IsNullOrEmpty(varRes)) { return varRes; }           

            ObjItemBuffer varclsItemBuffer01 = clsObjectBuffer.funcGet<T>();
            ObjItemBuffer varclsItemBuffer02 = clsObjectBuffer.funcGet<E>();

            string varSelectOrder = " Select " + varTableName01 + ".* ";
            // Example: types Document {Chave, Valor} and DocItem {Chave, NItem} give " Select
            // document.* , docitem.NItem". E fields whose names match a T field are skipped, table
            // prefixes are lowercased and field names keep their stored case.
            foreach (ObjFieldBuffer varclsField in varclsItemBuffer02.Fields)
            {
                if (varclsItemBuffer01.Fields.Any(r => clsFunction.IsEqual(r.Name, varclsField.Name, true))) { continue; }
                varSelectOrder += ", " + varTableName02 + "." + varclsField.Name;
            }

            _clsSelect[varPropName] = varSelectOrder;

            return varSelectOrder;
        }
    }
}
