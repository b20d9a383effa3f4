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
    /// Builds the cargo-unit record, tagged "314". Only type 1 is filled from data: its quantity,
    /// its description and the product text. The rest of the record is fixed zeros and blanks.
    /// </summary>
    public class clsEdiNotfisLine07_314 : clsAbsEdiObject, intEdiLine
    {
        /// <summary>
        /// On an exception the result carries only an error message with the document key.
        /// </summary>
        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
        {
            clsReturn clsReturn_ = new clsReturn();

            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");

                StringBuilder stringBuilder_ = new StringBuilder();
                stringBuilder_.Append("314");

                //Quantidade Unitária de Carga Tipo1
                String info = clsFunction.funcClearSpecialCaracter(pclsDocument.VolQuant);
                // The quantity is cut to 7 digits and padded with leading zeros, for example "12"
                // becomes "0000012".
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 7).PadLeft(7, '0'));

                //Descrição da unidade tipo 1
                info = clsFunction.funcGetValue(pclsDocument.VolEspec, "");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 15).PadRight(15, ' '));

                //Cte-Qtd-Medidas
                info = _clsXmlHelper.Get(pXmlObject, "prod", "xProd");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 30).PadRight(30, ' '));

                //Valor Unitário de Carga Tipo1
                stringBuilder_.Append('0', 7);
                //Descrição Unitária Carga Tipo1 
                stringBuilder_.Append(' ', 15);
                //Descrição Medidas Carga Tipo1
                stringBuilder_.Append(' ', 30);

                //Quantidade Unitária de Carga Tipo2
                stringBuilder_.Append('0', 7);
                //Descrição da unidade tipo 2
                stringBuilder_.Append(' ', 15);
                //Valor Unitário de Carga Tipo2
                stringBuilder_.Append(' ', 30);

                //Valor Unitário de Carga Tipo3
                stringBuilder_.Append('0', 7);
                //Descrição da unidade tipo 3
                stringBuilder_.Append(' ', 15);
                //Valor Unitário de Carga Tipo3
                stringBuilder_.Append(' ', 30);

                //filer
                stringBuilder_.Append(' ', 29);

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
