/*
 * Claims B020 records but runs no audit: funcExecuteAsync only stores the line position for
 * funcLinePos and returns an empty clsReturn. Any exception in that step is discarded rather than
 * added to the result.
 */
using data.fiscal.io;
using model.audit.fiscal.io;
using System;
using System.Threading.Tasks;
using util.fiscal.io;

namespace audit.fiscal.io
{
    public class clsEfdPisCofinsRoleB020 : clsAbsEfdIcmsIpiRoles, intValRole
    {
        //Globais;
        private string _LinePos = string.Empty;

        protected override string funcObjPart()
        {
            return "B020";
        }


        protected override string funcLinePos()
        {
            return _LinePos;
        }


        /// <summary>
        /// Metodo assincrono para Executar Regras de Auditoria de Documento;
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(DocFiscal pclsFisc, string pDocLine, long pLinePos)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                _LinePos = pLinePos.ToString();
            }
            catch (Exception) { }


            return varclsReturnFunc;
        }


        public string funcGetProposal()
        {
            // Fixed text that does not go through funcObjPart.
            return "Validando conteúdo do Bloco B020 ...";
        }


        public bool funcIsMine(string pDocPart)
        {
            // Ordinal, case-sensitive match; a null pDocPart throws NullReferenceException.
            return pDocPart.Equals("B020");
        }
    }
}
