/*
 * Maps Siscomex export code values to fixed display labels and turns comma-separated CFOP text
 * into trimmed string lists. Each description method tests the code against its one-digit and
 * two-digit forms and returns a label. The first two methods return null when nothing matches, and
 * the transport methods return an empty string. The two CFOP methods differ only in their source:
 * one reads four configured parameters through a shared static data-parameter instance, and the
 * other takes a single document string. Both split on commas, drop empty pieces and trim each
 * entry.
 */
using data.fiscal.io;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.Siscomex
{
    public static class clsComexCodes
    {
        /// <summary>
        /// Created once for the class and shared by every call to funcGetConfigCfopListAsync.
        /// </summary>
        private static clsDataParameter _clsDataParam = new clsDataParameter();

        /// <summary>
        /// Returns null for unknown codes, while the transport helpers below return an empty
        /// string.
        /// </summary>
        public static string funcGetTipoDocDesc(string pCode)
        {
            // Code 0 is tested with IsEqual, while codes 1 and 2 below are tested with Contains.
            if (clsFunction.IsEqual(pCode, "0", "00"))
                return "0 – Declaração de Exportação";

            if (clsFunction.Contains(pCode, "1", "01"))
                return "1 – Declaração Simplificada de Exportação";

            if (clsFunction.Contains(pCode,"2", "02"))
                return "2 - Declaração Única de Exportação";

            return null;
        }

        /// <summary>
        /// Only "0"/"00" and "1"/"01" have labels; any other code gives null.
        /// </summary>
        public static string funcGetNatOperDesc(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "0", "00"))
                return "0 - Exportação Direta";

            if (clsFunction.Contains(pCode, "1", "01"))
                return "1 - Exportação Indireta";

            return null;
        }

        /// <summary>
        /// Each of the four codes is accepted in one-digit or two-digit form, and an unmatched code
        /// gives an empty string rather than null.
        /// </summary>
        public static string funcGetTipoDocTransDesc(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "1", "01", false))
            {
                return "1 - MIC/DTA";
            }
            else if (clsFunction.IsEqual(pCode, "2", "02", false))
            {
                return "2 - TIF/DTA";
            }
            else if (clsFunction.IsEqual(pCode, "3", "03", false))
            {
                return "3 - DTAI";
            }
            else if (clsFunction.IsEqual(pCode, "4", "04", false))
            {
                return "4 - OUTROS";
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The returned label always carries the two-digit code, so both "1" and "01" give "01 -
        /// MARITIMA".
        /// </summary>
        public static string funcGetViaTransDesc(string pCode)
        {
            if (clsFunction.IsEqual(pCode, "1", "01", false))
            {
                return "01 - MARITIMA";
            }
            else if (clsFunction.IsEqual(pCode, "2", "02", false))
            {
                return "02 - FLUVIAL";
            }
            else if (clsFunction.IsEqual(pCode, "3", "03", false))
            {
                return "03 - LACUSTRE";
            }
            else if (clsFunction.IsEqual(pCode, "4", "04", false))
            {
                return "04 - AEREA";
            }
            else if (clsFunction.IsEqual(pCode, "5", "05", false))
            {
                return "05 - POSTAL";
            }
            else if (clsFunction.IsEqual(pCode, "6", "06", false))
            {
                return "06 - FERROVIARIA";
            }
            else if (clsFunction.IsEqual(pCode, "7", "07", false))
            {
                return "07 - RODOVIARIA";
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Joins the four configured CFOP parameters; empty parameters leave adjacent commas, which
        /// RemoveEmptyEntries drops, so "5101,,7101" gives two entries.
        /// </summary>
        public static async Task<List<string>> funcGetConfigCfopListAsync()
        {
            // The four reads are awaited one after another, and their order sets the order of
            // entries in the returned list.
            string varDirMainCfop = await _clsDataParam.funcGetAsync("Exp-Dir-NFe-Mae-Cfop-List");
            string varDirRemeCfop = await _clsDataParam.funcGetAsync("Exp-Dir-NFe-Reme-Cfop-List");
            string varIndMainCfop = await _clsDataParam.funcGetAsync("Exp-Ind-NFe-Mae-Cfop-List");
            string varIndRemeCfop = await _clsDataParam.funcGetAsync("Exp-Ind-NFe-Reme-Cfop-List");

            // A separator is inserted between values even when one is empty, so values never run
            // together; the empty pieces are then dropped by the split.
            string[] varCfopList = (varDirMainCfop + ","
                + varDirRemeCfop + ","
                + varIndMainCfop + ","
                + varIndRemeCfop).Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);

            if (varCfopList == null)
            {
                return new List<string>();
            }

            List<string> varCfopReturnList = new List<string>();
            foreach (var varCfopItem in varCfopList)
            {
                // Trimming happens after splitting, so "5101, 5102" gives "5101" and "5102". A
                // blank-only entry such as " " survives the split and is added as an empty string.
                // Duplicates across the four parameters are kept.
                varCfopReturnList.Add(clsFunction.funcGetValue(varCfopItem, "").Trim());
            }

            return varCfopReturnList;                 
        }

        /// <summary>
        /// Splits a document's comma-separated CFOP list; null or empty input gives an empty list.
        /// </summary>
        public static List<string> funcGetDocCfopList(string pCfopList)
        {
            string[] varCfopList = clsFunction.funcGetValue(pCfopList, "").Split(
                new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);

            if (varCfopList == null)
            {
                return new List<string>();
            }

            // Entries keep their input order, and duplicates are not removed.
            List<string> varCfopReturnList = new List<string>();
            foreach (var varCfopItem in varCfopList)
            {
                // As in the configured list, " " between two commas is kept and ends up as an
                // empty entry after trimming.
                varCfopReturnList.Add(clsFunction.funcGetValue(varCfopItem, "").Trim());
            }

            return varCfopReturnList;
        }
    }
}
