/*
 * Reads the header line of a PIS/COFINS digital bookkeeping file into a DocFiscal record and
 * supplies the validation rules for the file's lines, by overriding members of clsAbsDocFile. The
 * header loader fills the record field by field and derives its identity from it. It then awaits
 * branch data from funcGetFilialDataAsync and adds the record to that call's result under the key
 * "DocFiscal". funcGetTarget turns the stored target flag into a readable label.
 */
#region Usings

using data.fiscal.io;
using model.audit.fiscal.io;
using srv.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

#endregion

namespace audit.fiscal.io
{
    public class clsEfdPisCofinsSrv : clsAbsDocFile, intDocFile
    {
        /// <summary>
        /// Builds a new list on every call, holding a single rule instance.
        /// </summary>
        protected override List<intValRole> funcGetRoles()
        {
            List<intValRole> varclsListRoleReturn = new List<intValRole>()
            {
                new clsEfdPisCofinsRoleB020()
            };

            return varclsListRoleReturn;
        }

        /// <summary>
        /// Any exception is added to the returned result rather than rethrown.
        /// </summary>
        protected override async Task<clsReturn> funcLoadDocHeaderAsync(string pDocLine)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                DocFiscal varDocFiscal = new DocFiscal();
                varDocFiscal.DocType = "SPED-PIS-COFINS";
                // Fields are picked by position in the header line: 2 is layout, 9 is branch, 3 is
                // the original or amended flag, 6 is the period date.
                varDocFiscal.Layout = clsAuditGeral.funcGetValue(pDocLine, 2);
                varDocFiscal.Filial = clsAuditGeral.funcGetValue(pDocLine, 9);
                // Special characters are stripped from the branch before it is used in the
                // identity.
                varDocFiscal.Filial = clsFunction.funcClearSpecialCaracter(varDocFiscal.Filial);
                varDocFiscal.Target = clsAuditGeral.funcGetValue(pDocLine, 3);
                varDocFiscal.DocDate = clsAuditGeral.funcGetValue(pDocLine, 6);
                // Only year and month survive, in "yyyy.MM" form, so the period ignores the day.
                varDocFiscal.DocDate = clsAuditGeral.funcGetDate(varDocFiscal.DocDate).ToString("yyyy.MM");
                // The error and warning counters start at zero and are stored as text.
                varDocFiscal.TErrors = "0";
                varDocFiscal.TWarnin = "0";

                // This runs only after every field above is set, so the identity comes from the
                // finished record.
                varDocFiscal.DocIdnt =
                    funcGetIdentity(varDocFiscal);

                // This replaces the fresh result object, so the branch-data result becomes this
                // method's result. If an exception is thrown earlier, it lands on the fresh object
                // instead.
                varclsReturnFunc =
                    await funcGetFilialDataAsync(pDocLine);

                varclsReturnFunc.AddValue(new clsValue("DocFiscal", varDocFiscal));
            }
            catch (Exception varclsException)
            {
                varclsReturnFunc.AddException(varclsException);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Maps "0" to "Original" and "1" to "Retificadora"; any other value gives an empty string.
        /// </summary>
        public string funcGetTarget(string pTarget)
        {
            pTarget = clsFunction.funcGetValue(pTarget, "");

            if (pTarget.Equals("0"))
            {
                return "Original";
            }
            else if (pTarget.Equals("1"))
            {
                return "Retificadora";
            }

            return string.Empty;
        }
    }
}
