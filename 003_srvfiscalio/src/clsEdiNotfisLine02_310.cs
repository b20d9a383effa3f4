using data.fiscal.io;
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Builds the file-header record, tagged "310": the tag, a 14-character file name and 223
    /// blanks, 240 characters in all.
    /// </summary>
    public class clsEdiNotfisLine02_310 : clsAbsEdiObject, intEdiLine
    {
        /// <summary>
        /// On an exception the result carries only an error message with the document key.
        /// </summary>
        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
        {
            clsReturn clsReturn_ = new clsReturn();

            try
            {
                // The pt-BR culture set here stays on the thread after the call.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");

                StringBuilder stringBuilder_ = new StringBuilder();
                // The hour is on the 24-hour clock, so 14:30 on 5 March gives "NOTFI050314301".
                // The name changes only by the minute, so two files built within the same minute
                // get the same name.
                stringBuilder_.Append("310");
                //Nome do arquivo
                stringBuilder_.Append(String.Format("NOTFI{0:ddMMHHmm}1", DateTime.Now));
                //FILLER
                stringBuilder_.Append(' ', 223);

                clsReturn_.AddValue(new clsValue("LINE", stringBuilder_));

            }
            catch (Exception exc)
            {
                String erro = "Não possível gerar o EDI Notfis para o XML " + pclsDocument.Chave;
                clsReturn_.AddMessage(new clsMessage("E", "9999", erro, exc, ""));
            }

            return clsReturn_;
        }
    }
}
