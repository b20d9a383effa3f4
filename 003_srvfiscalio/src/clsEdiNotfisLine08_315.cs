/*
 * Builds the fixed-width 315 record of the Notfis EDI output for the redispatch party: name, CNPJ,
 * state registration, street, district, city, CEP, city code, state and phone, closed by 7 spaces.
 * Names and codes come from the Document's Recebe properties, and the address parts come from the
 * enderReceb element of the XML. Up to the phone, the layout matches the 312 recipient record
 * field for field; it has no date or delivery-type field.
 */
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
    public class clsEdiNotfisLine08_315 : clsAbsEdiObject, intEdiLine
    {
        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
        {
            clsReturn clsReturn_ = new clsReturn();

            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");

                StringBuilder stringBuilder_ = new StringBuilder();
                stringBuilder_.Append("315");
                //nome do redespacho
                String info = clsFunction.funcClearSpecialCaracter(pclsDocument.RecebeNome);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 40).PadRight(40, ' '));
                //CNPJ do redespacho
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.RecebeID);
                // The identifier is zero-padded on the left to 14 characters, so a shorter number
                // keeps its digits at the right end of the field.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 14).PadLeft(14, '0'));
                //IE do redespacho
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.RecebeIE);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 15).PadRight(15, ' '));
                //endereço do redespacho                                        
                info = _clsXmlHelper.Get(pXmlObject, "enderReceb", "xLgr");
                info = clsFunction.funcClearSpecialCaracter(info);
                // Street, district, city, CEP, city code and state are each padded with spaces on
                // the right, to 40, 20, 35, 9, 9 and 9 characters in that order.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 40).PadRight(40, ' '));
                //bairro do redespacho        
                info = _clsXmlHelper.Get(pXmlObject, "enderReceb", "xBairro");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 20).PadRight(20, ' '));
                //municipio do redespacho     
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.RecebexMun);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 35).PadRight(35, ' '));
                //cep
                info = _clsXmlHelper.Get(pXmlObject, "enderReceb", "CEP");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 9).PadRight(9, ' '));
                //codigo municipio
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.RecebecMun);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 9).PadRight(9, ' '));
                //código da UF 
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.RecebeUf);
                // A two-letter state code leaves seven trailing spaces in this 9-character field.
                // Four blank positions follow for the physical-person location code.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 9).PadRight(9, ' '));
                //CODIGO DE LOCALIZAÇÃO SE PESSOA FISICA
                stringBuilder_.Append(' ', 4);
                //telefone do redespacho
                info = "Fone: " + _clsXmlHelper.Get(pXmlObject, "enderReceb", "fone");
                info = clsFunction.funcClearSpecialCaracter(info);
                // The "Fone: " prefix is joined before cleaning and trimming, so it shares the 35
                // characters with the number.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 35).PadRight(35, ' '));
                //FILLER
                stringBuilder_.Append(' ', 7);

                clsReturn_.AddValue(new clsValue("LINE", stringBuilder_));

            }
            catch (Exception exc)
            {
                String erro = "Não possível gerar o EDI Notfis para o XML " + pclsDocument.Chave;
                // Any exception raised while building the record becomes this E/9999 message
                // naming the document key, and no LINE value is added.
                clsReturn_.AddMessage(new clsMessage("E", "9999", erro, exc, ""));
            }

            return clsReturn_;
        }
    }
}
