/*
 * Builds the fixed-width 312 record of the Notfis EDI output, which describes the recipient: name,
 * CNPJ or CPF, state registration, street, district, city, CEP, city code, state, phone, a date
 * and a delivery-type flag. Identity fields come from the Document, and address and phone come
 * from the enderDest element of the invoice XML. Text fields are padded with spaces on the right,
 * and the identifier is padded with zeros on the left, after funcSubString takes the leading part
 * of each value.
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
    public class clsEdiNotfisLine04_312 : clsAbsEdiObject, intEdiLine
    {
        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
        {
            clsReturn clsReturn_ = new clsReturn();

            try
            {
                // The culture is switched to pt-BR before any field is formatted, including the
                // date written near the end of the record.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");

                StringBuilder stringBuilder_ = new StringBuilder();
                stringBuilder_.Append("312");

                //razão social do destinatario    
                String info = clsFunction.funcClearSpecialCaracter(pclsDocument.DestinNome);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 40).PadRight(40, ' '));

                //cnpj do destinatario
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.DestinID);
                // A CPF of 11 digits is zero-padded to 14 characters, so "12345678901" gives
                // "00012345678901".
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 14).PadLeft(14, '0'));

                //inscrição estadual do destinatario
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.DestinIE);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 15).PadRight(15, ' '));
                //endereço do destinatario 
                info = _clsXmlHelper.Get(pXmlObject, "enderDest", "xLgr");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 40).PadRight(40, ' '));
                //bairro do destinatario    
                info = _clsXmlHelper.Get(pXmlObject, "enderDest", "xBairro");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 20).PadRight(20, ' '));
                //municipio do destinatario 
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.DestinxMun);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 35).PadRight(35, ' '));
                //cep
                info = _clsXmlHelper.Get(pXmlObject, "enderDest", "CEP");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 9).PadRight(9, ' '));
                //código do municipio                                       
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.DestincMun);
                // The city code gets a 9-character field, so a 7-digit code is followed by two
                // spaces.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 9).PadRight(9, ' '));
                //código da UF 
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.DestinUf);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 9).PadRight(9, ' '));
                //CODIGO DE LOCALIZAÇÃO SE PESSOA FISICA
                stringBuilder_.Append(' ', 4);
                //telefone do destinatario
                info = "Fone: " + _clsXmlHelper.Get(pXmlObject, "enderDest", "fone");
                info = clsFunction.funcClearSpecialCaracter(info);
                // The "Fone: " prefix is joined before cleaning and trimming, so it shares the
                // 35-character field with the number itself.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 35).PadRight(35, ' '));
                //Data e hora de chegada prevista, no formato DDMMAAAA
                stringBuilder_.Append(DateTime.Now.ToString("ddMMyyyy"));
                //Tipo de entrega
                if (pclsDocument.DestinID.Length >= 14)
                {
                    // LMC para clientes com CNPJ
                    stringBuilder_.Append('1');
                }
                else
                {
                    // PIP para clientes com CPF
                    stringBuilder_.Append('2');
                }
                //Filler
                stringBuilder_.Append(' ', 6);

                // The delivery-type character appended just above is chosen from the raw DestinID
                // length, not from the cleaned value. A length of 14 or more writes '1' and
                // anything shorter writes '2', so "12345678000190" gives '1' and "12345678901"
                // gives '2'. A null DestinID throws at that check, and the catch then returns the
                // 9999 message with no LINE value.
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
