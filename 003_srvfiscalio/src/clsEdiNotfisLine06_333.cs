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
    /// Builds the tax-summary record, tagged "333". Only the CFOP comes from the document. Every
    /// tax, service, invoice and date field is a fixed zero or blank of set width.
    /// </summary>
    public class clsEdiNotfisLine06_333 : clsAbsEdiObject, intEdiLine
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
                stringBuilder_.Append("333");

                //CFOP para cada prestação  
                String info = clsFunction.funcClearSpecialCaracter(pclsDocument.CFOPList);
                // Only the first 4 characters of the CFOP list are used, and shorter values are
                // filled with zeros on the right. For example, "535" becomes "5350".
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 4).PadRight(4, '0'));

                //Sub serie do contrato
                stringBuilder_.Append('0');
                //ICMS por tipo de CFOP
                stringBuilder_.Append("0".PadLeft(8, '0'));
                //Alíquota por Cfop
                stringBuilder_.Append("0".PadLeft(4, '0'));
                //Valor Total do ITem com base no ICMS
                stringBuilder_.Append("0".PadLeft(8, '0'));
                //ICMS Pago por prestação
                stringBuilder_.Append("0".PadLeft(4, '0'));
                //Reservado
                stringBuilder_.Append(' ', 15);
                //Indicador de Substituição Tributária [S=sim, N=não]
                stringBuilder_.Append("N");
                //Reservado
                stringBuilder_.Append(' ', 10);
                //Reservado
                stringBuilder_.Append('0', 15);

                //Serviço 1 Obs
                stringBuilder_.Append(' ', 3);
                //0 se Serviço Nfis
                stringBuilder_.Append('0', 8);
                //0 Valor do Serviço
                stringBuilder_.Append('0', 15);
                //Serviço 2 Obs
                stringBuilder_.Append(' ', 3);
                //0 se Serviço Nfis
                stringBuilder_.Append('0', 8);
                //0 Valor do Serviço
                stringBuilder_.Append('0', 15);
                //Serviço 3 Obs
                stringBuilder_.Append(' ', 3);
                //0 se Serviço Nfis
                stringBuilder_.Append('0', 8);
                //0 Valor do Serviço
                stringBuilder_.Append('0', 15);
                //Serviço 4 Obs
                stringBuilder_.Append(' ', 3);
                //0 se Serviço Nfis
                stringBuilder_.Append('0', 8);
                //0 Valor do Serviço
                stringBuilder_.Append('0', 15);
                //Serviço 5 Obs
                stringBuilder_.Append(' ', 3);
                //0 se Serviço Nfis
                stringBuilder_.Append('0', 8);
                //0 Valor do Serviço
                stringBuilder_.Append('0', 15);
                //Filler
                stringBuilder_.Append(' ', 5);
                //Número da Fatura
                stringBuilder_.Append(' ', 10);
                //Filler
                stringBuilder_.Append(' ', 5);
                //Data de Vencimento da Fatura Dd/Mm/Aaaa
                stringBuilder_.Append(' ', 12);
                //Filler
                stringBuilder_.Append(' ', 5);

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
