/*
 * Handles one C465 line: the document key is read from the line, the model is derived from that
 * key, and only SAT CF-e models go on. For those, the key is looked up; when a header comes back,
 * the duplicate check runs and then the document link is saved, with all results merged into one
 * clsReturn. The line position is stored first in a field that the funcLinePos override returns.
 */
using System;
using System.Collections.Generic;
using data.fiscal.io;
using model.audit.fiscal.io;
using util.fiscal.io;

namespace audit.fiscal.io
{
    public class clsEfdIcmsIpi005C465 : clsAbsEfdIcmsIpiRoles, intValRole
    {
        //====================================================================
        #region "BLOCO C - Documentos Fiscais I - Mercadorias (ICMS/IPI)"

        #region "Bloco C465 - Cupom fiscal Eletrônico - SAT-CF-e (Código 59)"

        //==============================================
        #region "Função 005.01 - Analisa Documento Fiscal do Reg.C465"
        //==============================================

        //====================================
        private string _LinePos = string.Empty;

        protected override string funcObjPart()
        {
            var varFunc = "C465";
            return varFunc;
        }

        /// <summary>
        /// Returns the position stored by funcExecuteAsync; empty before the first call.
        /// </summary>
        protected override string funcLinePos()
        {
            var varFunc = _LinePos;
            return varFunc;
        }

        //====================================
        public async System.Threading.Tasks.Task<clsReturn>
            funcExecuteAsync(
                        DocFiscal pclsFisc,
                        string pDocLine,
                        long pLinePos
                        )
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                _LinePos = pLinePos.ToString();

                var varDocLine = funcGetDocLine(pDocLine);

                //cfe sat
                if (!clsFunction.funcIsCFeSat(varDocLine.DocModel))
                {
                    // Any model other than SAT CF-e ends here with an empty result, before any
                    // lookup.
                    return varclsReturnFunc;
                }

                // The lookup result becomes the base result; later findings are appended to it.
                varclsReturnFunc = await funcAbsCheckDocExistAsync(pclsFisc, varDocLine.DocKey);
                var varclsDoc = varclsReturnFunc.GetObject<Document>("DocHeader");

                if (varclsDoc is null)
                {
                    // No header: the lookup result is returned without the duplicate check or link
                    // save.
                    return varclsReturnFunc;
                }

                var varItemList = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
                varItemList = (varItemList is null) ? new List<DocItem>() : varItemList;

                varclsReturnFunc.AddRange(await funcAbsCheckDocDuplicateAsync(pclsFisc, varclsDoc, string.Empty, varDocLine));
                varclsReturnFunc.AddRange(await funcAbsSaveDocLinkAsync(pclsFisc, varclsDoc, string.Empty));

            }
            catch (Exception ex)
            {
                // Exceptions are recorded in the result rather than thrown, so the caller gets
                // what was gathered so far.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //====================================
        public string funcGetProposal()
        {
            var varFunc = "Validando conteúdo do Bloco " + funcObjPart() + " ...";
            return varFunc;
        }

        //====================================
        public bool funcIsMine(string pDocPart)
        {
            // Exact, case-sensitive match against the code from funcObjPart; a null argument
            // throws.
            var varFunc = pDocPart.Equals(funcObjPart());
            return varFunc;
        }

        //====================================
        private clsEfdIcmsIpi005C465DocLine funcGetDocLine(string pLine)
        {
            var varFunc = new clsEfdIcmsIpi005C465DocLine
            {
                DocKey = clsAuditGeral.funcGetValue(pLine, 2)
            };

            // The model is taken from the key, not from a separate field, so the key alone decides
            // whether the line is processed.
            varFunc.DocModel = clsFunction.funcGetDFeModel(varFunc.DocKey);

            return varFunc;
        }
        #endregion
        //==============================================

        #endregion

        #endregion
        //====================================================================

    }
}
