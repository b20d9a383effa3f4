/*
 * Declares event arguments that carry a clsReturn and a message, and the EFD ICMS/IPI reader
 * service. The service hands its record handlers to the clsAbsDocFile base through funcGetRoles.
 * funcLoadDocHeaderAsync builds the fiscal-file header from a header line and returns it under the
 * "DocFiscal" key together with the branch data loaded by funcGetFilialDataAsync. funcGetTarget
 * turns the target code into a label.
 */
using data.fiscal.io;
using model.audit.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace audit.fiscal.io
{
    /// <summary>
    /// Argumentos de evento do serviço de leitura de arquivos
    /// </summary>
    public class EventDocFileSrvEventArgs : EventArgs
    {
        public clsReturn ReturnFunc { get; set; }
        public string RetMessage { get; set; }
    }


    /// <summary>
    /// Classe para ler arquivos EFD ICMS/IPI
    /// </summary>
    public class clsEfdIcmsIpiSrv : clsAbsDocFile, intDocFile
    {
        /// <summary>
        /// Builds new handler instances on every call, so per-handler state such as the stored line
        /// position is not shared between returned lists.
        /// </summary>
        protected override List<intValRole> funcGetRoles()
        {
            return new List<intValRole>
            {
                //Documentos Fiscais;
                new clsEfdIcmsIpi001B020(),
                new clsEfdIcmsIpi002C100(),
                new clsEfdIcmsIpi003C113(),
                new clsEfdIcmsIpi003C116(),
                new clsEfdIcmsIpi004C176(),
                new clsEfdIcmsIpi005C465(),
                new clsEfdIcmsIpi006C800(),
                new clsEfdIcmsIpi007D100(),
                new clsEfdIcmsIpi008E113(),
                new clsEfdIcmsIpi009E240(),
                new clsEfdIcmsIpi010E313(),
                new clsEfdIcmsIpi011E531(),
                new clsEfdIcmsIpi012G130(),
                new clsEfdIcmsIpi0131105(),
                new clsEfdIcmsIpi0141110(),
                new clsEfdIcmsIpi0151923()
            };
        }


        protected override async Task<clsReturn> funcLoadDocHeaderAsync(string pDocLine)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                DocFiscal varDocFiscal = new DocFiscal();
                varDocFiscal.DocType = "SPED-ICMS-IPI";
                // Field 2 gives the layout, field 3 the target code and field 4 the period date;
                // the branch comes from field 7, or from field 8 when 7 is empty.
                varDocFiscal.Layout = clsAuditGeral.funcGetValue(pDocLine, 2);
                varDocFiscal.Filial = clsAuditGeral.funcGetValue(pDocLine, 7);

                if (clsFunction.IsEmpty(varDocFiscal.Filial))
                {
                    varDocFiscal.Filial = clsAuditGeral.funcGetValue(pDocLine, 8);
                }

                // Special characters are stripped after the fallback, so whichever field supplied
                // the branch is cleaned.
                varDocFiscal.Filial = clsFunction.funcClearSpecialCaracter(varDocFiscal.Filial);
                varDocFiscal.Target = clsAuditGeral.funcGetValue(pDocLine, 3);

                varDocFiscal.DocDate = clsAuditGeral.funcGetValue(pDocLine, 4);
                // Reduced to year and month, so every date within the same month produces the same
                // DocDate.
                varDocFiscal.DocDate = clsAuditGeral.funcGetDate(varDocFiscal.DocDate).ToString("yyyy.MM");

                //Inicializando variaveis do Documento Fiscal;
                varDocFiscal.TErrors = "0";
                // Both counters start as the text "0".
                varDocFiscal.TWarnin = "0";

                //Gerando Identidade do Documento Fiscal;
                varDocFiscal.DocIdnt = funcGetIdentity(varDocFiscal);


                //Carregando Informações da Filial;
                varclsReturnFunc = await funcGetFilialDataAsync(pDocLine);


                //Adicionando os dados do Documento Fiscal;
                varclsReturnFunc.AddValue(new clsValue("DocFiscal", varDocFiscal));
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }


            // The branch lookup replaced the result object before DocFiscal was added, so both
            // travel together; an exception before that point returns no DocFiscal value.
            return varclsReturnFunc;
        }


        public string funcGetTarget(string pTarget)
        {
            pTarget = clsFunction.funcGetValue(pTarget, "");
            // "0" gives Original, "1" gives Substituto, and any other value returns an empty
            // string.
            if (pTarget.Equals("0")) { return "Original"; }
            else if (pTarget.Equals("1")) { return "Substituto"; }

            return string.Empty;
        }
    }
}
