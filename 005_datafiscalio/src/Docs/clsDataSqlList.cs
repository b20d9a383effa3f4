using System.Collections.Generic;
using System.Linq;

namespace data.fiscal.io
{
    /// <summary>
    /// Monta filtros "coluna IN (@p0, @p1, ...)" com os valores como parâmetros,
    /// para as consultas das classes clsData* que recebem listas de objetos.
    /// </summary>
    internal static class clsDataSqlList
    {
        /// <summary>
        /// Filtro IN da coluna com os valores distintos e não vazios (sem valores: "1 = 0"),
        /// acrescentando os parâmetros ao dicionário.
        /// </summary>
        public static string funcIn(string pColumn, IEnumerable<string> pValueList, Dictionary<string, object> pParams, string pPrefix = "p")
        {
            List<string> varList = (pValueList ?? Enumerable.Empty<string>()).Where(r => !string.IsNullOrEmpty(r)).Distinct().ToList();
            if (varList.Count == 0) return "1 = 0";
            List<string> varNames = new List<string>();
            for (int i = 0; i < varList.Count; i++)
            {
                string varName = pPrefix + i;
                pParams[varName] = varList[i];
                varNames.Add("@" + varName);
            }
            return pColumn + " IN (" + string.Join(", ", varNames) + ")";
        }

        /// <summary>Novo dicionário de parâmetros.</summary>
        public static Dictionary<string, object> funcParams()
        {
            return new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Valor de uma coluna de uma linha lida como object (sem distinção de maiúsculas).</summary>
        public static object funcGetColumn(object pRow, string pColumn)
        {
            IDictionary<string, object> varRow = pRow as IDictionary<string, object>;
            if (varRow == null) return null;
            foreach (KeyValuePair<string, object> varItem in varRow)
            {
                if (string.Equals(varItem.Key, pColumn, System.StringComparison.OrdinalIgnoreCase)) return varItem.Value;
            }
            return null;
        }
    }
}
