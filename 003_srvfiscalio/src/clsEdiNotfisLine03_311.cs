/*
 * Builds the fixed-width 311 record of the Notfis EDI output, which describes the issuer and the
 * carrier. Values come from the Document properties and from the enderEmit element of the invoice
 * XML, read through _clsXmlHelper. Each value is cleaned with funcClearSpecialCaracter, takes its
 * leading part through funcSubString, and is then padded to its field width so that every later
 * field keeps its position.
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
    public class clsEdiNotfisLine03_311 : clsAbsEdiObject, intEdiLine
    {
        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
        {
            clsReturn clsReturn_ = new clsReturn();

            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");

                StringBuilder stringBuilder_ = new StringBuilder();
                stringBuilder_.Append("311");

                //CNPJ do emitente    
                String info = clsFunction.funcClearSpecialCaracter(pclsDocument.EmitID);
                // Identifiers are padded with leading zeros, so an 11-digit value such as
                // "12345678901" becomes "00012345678901" in the 14-character field.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 14).PadLeft(14, '0'));

                //inscrição estadual do emitente
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.EmitIE);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 15).PadRight(15, ' '));

                //endereço do emitente    
                info = _clsXmlHelper.Get(pXmlObject, "enderEmit", "xLgr");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 40).PadRight(40, ' '));

                //cidade do emitente
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.EmitxMun);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 35).PadRight(35, ' '));
                //cep
                info = _clsXmlHelper.Get(pXmlObject, "enderEmit", "CEP");
                info = clsFunction.funcClearSpecialCaracter(info);
                // An 8-digit CEP fills 8 of the 9 positions and is followed by one space.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 9).PadRight(9, ' '));
                //estado emitente
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.EmitUf);
                // The state code goes into a 9-character field, so a two-letter code is followed
                // by seven spaces. The next field is the current date written as ddMMyyyy in 8
                // characters; it is not a date read from the document.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 9).PadRight(9, ' '));
                //data de emissão   DDMMAAAA
                stringBuilder_.Append(DateTime.Now.ToString("ddMMyyyy"));
                //Transportadora
                info = clsFunction.funcGetValue(pclsDocument.TranspNome, "");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 40).PadRight(40, ' '));
                //Filler
                stringBuilder_.Append(' ', 67);

                // The line is added as the last step of the try block. If any earlier step throws,
                // no LINE value is added, and the caller finds only the E/9999 message that
                // carries the document key.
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
