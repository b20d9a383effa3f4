using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Municipality names by IBGE code, from the table file "ibge_municipios.txt" in the program
    /// folder (one "code;name" a line, UTF-8), read once. An unknown code, or no file, gives an
    /// empty name, and the DANFSe then prints "IBGE code / UF".
    /// </summary>
    public static class clsIbgeMunicipio
    {
        public const string consFileName = "ibge_municipios.txt";

        private static readonly Lazy<Dictionary<string, string>> _Table = new Lazy<Dictionary<string, string>>(funcLoad);

        public static string funcGetNome(string pCMun)
        {
            if (clsFunction.IsEmpty(pCMun))
                return string.Empty;
            string varNome;
            return _Table.Value.TryGetValue(pCMun.Trim(), out varNome) ? varNome : string.Empty;
        }

        private static Dictionary<string, string> funcLoad()
        {
            Dictionary<string, string> varTable = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string varPath = Path.Combine(new clsFileManager().funcGetFolderPath(""), consFileName);
                if (!File.Exists(varPath))
                    return varTable;
                foreach (string varLine in File.ReadAllLines(varPath, Encoding.UTF8))
                {
                    string[] varParts = varLine.Split(';');
                    if (varParts.Length >= 2 && !clsFunction.IsEmpty(varParts[0]))
                        varTable[varParts[0].Trim()] = varParts[1].Trim();
                }
            }
            catch (Exception)
            {
            }
            return varTable;
        }
    }
}
