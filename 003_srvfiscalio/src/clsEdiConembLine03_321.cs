/*
 * Renders the 321 record of a CONEMB file from the issuer ID and name under pt-BR culture like the
 * other handlers. It returns the record under LINE, or an error message carrying the key.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsEdiConembLine03_321 : clsAbsEdiObject, intEdiLine
    {
        public clsEdiConembLine03_321(bool withTrace)
        {
            _withTrace = withTrace;
        }
        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");

                var varFileLine = new StringBuilder();
                varFileLine.Append("321");
                // The issuer ID is cleaned, cut to 14 characters and left-padded with zeros, so a
                // shorter ID such as 12345 becomes 00000000012345.
                varFileLine.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.EmitID), 0, 14).PadLeft(14, '0'));
                varFileLine.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.EmitNome), 0, 40).PadRight(40, ' '));
                // 623 trailing spaces bring the record to 3+14+40+623 = 680 characters, matching
                // the 000 record.
                varFileLine.Append(' ', 623);

                varclsReturnFunc.AddValue(new clsValue("LINE", varFileLine));
            }
            catch (Exception ex)
            {
                var sMessage = "Não possível gerar o EDI Conemb para o XML " + pclsDocument.Chave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", sMessage, ex, ""));
            }
            return varclsReturnFunc;
        }

        public override Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, Channel pclsChannel, string pChave, Document pclsDoc, bool pSimulate = false)
        {
            throw new NotSupportedException();
        }
    }
}
