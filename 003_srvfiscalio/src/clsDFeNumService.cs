/*
 * Builds and checks access keys for fiscal documents. funcGetDocKey concatenates the document
 * fields, fixed padding and a trailing check digit. funcIsDigitOk strips non-digits, checks the
 * key length and recomputes that digit. funcGetDigit is the shared modulo-11 check-digit routine
 * used by both.
 */
using System;
using data.fiscal.io;
using util.fiscal.io;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace srv.fiscal.io
{
    /// <summary>
    /// DFe Number Service
    /// </summary>
    public class clsDFeNumService
    {
        /// <summary>
        /// Get key of number the document fiscal
        /// Obter a chave do documento
        /// </summary>
        /// <param name="pDocument">Document</param>
        /// <param name="pEnvSefaz">Environment</param>
        /// <returns>Número da chave do documento</returns>
        public String funcGetDocKey(Document pDocument, String pEnvSefaz)
        {
            // Key layout: cUF, Ano, Mes, emitter ID, Model, Serie padded to 3, Num padded to 9,
            // the environment, eight zeros, and the check digit. For example, Serie "1" becomes
            // "001" and Num "123" becomes "000000123".
            String varReturnDocKey;

            varReturnDocKey = clsFunction.funcGetValue(pDocument.cUF, "");
            varReturnDocKey += clsFunction.funcGetValue(pDocument.Ano, "");
            varReturnDocKey += clsFunction.funcGetValue(pDocument.Mes, "");

            // The normalized emitter ID is written back onto pDocument. An 11-character ID gets
            // three leading zeros so it fills 14 positions.
            pDocument.EmitID = clsFunction.funcGetValue(pDocument.EmitID, "");
            if (pDocument.EmitID.Length == 11)
            {
                varReturnDocKey += "000" + pDocument.EmitID;
            } else {
                varReturnDocKey += pDocument.EmitID;
            }

            varReturnDocKey += clsFunction.funcGetValue(pDocument.Model, "");
            varReturnDocKey += clsFunction.funcGetValue(pDocument.Serie, "").PadLeft(3, '0');
            varReturnDocKey += clsFunction.funcGetValue(pDocument.Num, "").PadLeft(9, '0');
            varReturnDocKey += clsFunction.funcGetValue(pEnvSefaz, "");
            varReturnDocKey += "00000000";

            varReturnDocKey += funcGetDigit(varReturnDocKey);
            return varReturnDocKey;
        }

        /// <summary>
        /// Validar o digíto da cave 
        /// </summary>
        /// <param name="pDocKey">Key</param>
        /// <returns>check</returns>
        public Boolean funcIsDigitOk(String pDocKey)
        {
            String varDocKey;

            String varDigit;
            String varDocKeyCalc;

            varDocKey = clsFunction.funcGetValue(pDocKey, "");
            // Keeps digits only, so a formatted key with dots, dashes or spaces still
            // validates.
            varDocKey = System.Text.RegularExpressions.Regex.Replace(varDocKey, "[^0-9]", "");

            var Model = clsFunction.funcGetDFeModel(varDocKey);
            if (clsFunction.funcIsNFSe(Model))
            {
                // NFSe-model keys must have 50 digits; all others must have 44.
                if (varDocKey.Length != 50) return false;
            }
            else
            {
                if (varDocKey.Length != 44) return false;
            }


            int varDocKeyPosEndOf = varDocKey.Length - 1;

            // The last digit is compared with the digit recomputed from everything before it.
            varDocKeyCalc = clsFunction.funcSubString(varDocKey, 0, varDocKeyPosEndOf);
            varDigit = clsFunction.funcSubString(varDocKey, varDocKeyPosEndOf, 1);

            varDocKeyCalc = funcGetDigit(varDocKeyCalc).ToString();
            return varDigit.Equals(varDocKeyCalc);
        }

        /// <summary>
        /// Digit calculate of key
        /// </summary>
        /// <param name="pDocKey">Key</param>
        /// <returns>Digit</returns>
        public int funcGetDigit(String pDocKey)
        {
            // Input must be digits only, since each character goes through Convert.ToInt32.
            String varDocKey = pDocKey.Trim();

            int varSoma = 0;
            int varResto = -1;
            int varDigito = -1;

            int varMultiplicador = 2;
            // Weights run 2 through 9 from the rightmost digit, then restart at 2. For example,
            // "123" gives 3×2 + 2×3 + 1×4 = 16, and 16 % 11 = 5, so the digit is 11 − 5 = 6.
            for (int i = varDocKey.Length - 1; i != -1; i--)
            {
                int varMultiplicando = Convert.ToInt32(varDocKey[i].ToString());
                varSoma += varMultiplicando * varMultiplicador;
                if (varMultiplicador < 9)
                {
                    varMultiplicador++;
                }
                else
                {
                    varMultiplicador = 2;
                }
            }

            varResto = varSoma % 11;
            // Remainders 0 and 1 both yield digit 0, so the result always stays a single digit.
            if (varResto == 0 || varResto == 1)
            {
                varDigito = 0;
            } else {
                varDigito = 11 - varResto;
            }

            return varDigito;
        }
    }
}
