/*
 * Renders the 000 header record of a CONEMB file from the document's issuer and taker names and
 * the current local time. It returns the record as a StringBuilder under the LINE value, or an
 * error message carrying the key.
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
    public class clsEdiConembLine01_000 : clsAbsEdiObject, intEdiLine
    {
        public clsEdiConembLine01_000() { }
        public clsEdiConembLine01_000(bool withTrace)
        {
            _withTrace = withTrace;
        }

        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                // Sets the thread to pt-BR culture before building the record, as the other line
                // handlers do.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");

                var varFileLine = new StringBuilder();
                varFileLine.Append("000");
                // Names are cleaned, cut to 35 characters and right-padded with spaces so each
                // field keeps a fixed width.
                varFileLine.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.EmitNome), 0, 35).PadRight(35, ' '));
                varFileLine.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.TomaNome), 0, 35).PadRight(35, ' '));
                varFileLine.Append(DateTime.Now.ToString("ddMMyy"));
                varFileLine.Append(DateTime.Now.ToString("HHmm"));
                // Builds a 12-character identifier from CON, the day, month, hour and minute, and
                // a trailing 1.
                varFileLine.Append($"CON{DateTime.Now:ddMMHHmm}1");
                // With every field at its width, 3+35+35+6+4+12+585 gives a 680-character record,
                // the same length as the 321 record.
                varFileLine.Append(' ', 585);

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
