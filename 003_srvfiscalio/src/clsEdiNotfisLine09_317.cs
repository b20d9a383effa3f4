/*
 * Builds the fixed-width 317 record of the Notfis EDI output for the carrier: name, CNPJ, state
 * registration, address, district, city, CEP, city code, state and phone, closed by 7 spaces.
 * Names and codes come from the Document's Transp properties. Address, district, CEP and phone are
 * read from the transporta element of the XML, where the address is taken from xEnder rather than
 * xLgr. The field widths match the 315 record, so the two lines align column for column.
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
    public class clsEdiNotfisLine09_317 : clsAbsEdiObject, intEdiLine
    {
        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
        {
            clsReturn clsReturn_ = new clsReturn();

            try
            {
                // The pt-BR culture is set on the current thread at the start of the try block,
                // before any value is read or formatted.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");

                StringBuilder stringBuilder_ = new StringBuilder();
                stringBuilder_.Append("317");
                //nome do transportador
                String info = clsFunction.funcClearSpecialCaracter(pclsDocument.TranspNome);
                // The name keeps its leading 40 characters and is padded with spaces, so a short
                // name such as "ABC" is followed by 37 spaces.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 40).PadRight(40, ' '));
                //CNPJ do transportador
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.TranspID);
                // Zero-padding on the left keeps the identifier right-aligned, so an 11-digit
                // value gets three leading zeros.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 14).PadLeft(14, '0'));
                //IE do transportador
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.TranspIE);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 15).PadRight(15, ' '));
                //endereço do transportador                                        
                info = _clsXmlHelper.Get(pXmlObject, "transporta", "xEnder");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 40).PadRight(40, ' '));
                //bairro do transportador        
                info = _clsXmlHelper.Get(pXmlObject, "transporta", "xBairro");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 20).PadRight(20, ' '));
                //municipio do transportador     
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.TranspxMun);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 35).PadRight(35, ' '));
                //cep
                info = _clsXmlHelper.Get(pXmlObject, "transporta", "CEP");
                info = clsFunction.funcClearSpecialCaracter(info);
                // An 8-character CEP is followed by one space in the 9-character field.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 9).PadRight(9, ' '));
                //codigo municipio
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.TranspcMun);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 9).PadRight(9, ' '));
                //código da UF 
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.TranspUf);
                // The state code is padded to 9 characters and is followed by four blanks reserved
                // for the physical-person location code.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 9).PadRight(9, ' '));
                //CODIGO DE LOCALIZAÇÃO SE PESSOA FISICA
                stringBuilder_.Append(' ', 4);
                //telefone do transportador
                info = "Fone: " + _clsXmlHelper.Get(pXmlObject, "transporta", "fone");
                info = clsFunction.funcClearSpecialCaracter(info);
                // Because "Fone: " is added before cleaning, it takes up part of the 35-character
                // width alongside the number.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 35).PadRight(35, ' '));
                //FILLER
                stringBuilder_.Append(' ', 7);

                // This is the only value added on success; callers read the record from the "LINE"
                // key.
                clsReturn_.AddValue(new clsValue("LINE", stringBuilder_));

            }
            catch (Exception exc)
            {
                String erro = "Não possível gerar o EDI Notfis para o XML " + pclsDocument.Chave;
                // On any exception, the result holds this E/9999 message with the document key and
                // no LINE value.
                clsReturn_.AddMessage(new clsMessage("E", "9999", erro, exc, ""));
            }

            return clsReturn_;
        }

        private string funcGetModFrete(Document pclsDocument)
        {
            String DestinNome = clsFunction.funcGetValue(pclsDocument.DestinID, "");
            String EmitNome = clsFunction.funcGetValue(pclsDocument.EmitID, "");
            String TranspNome = clsFunction.funcGetValue(pclsDocument.TranspID, "");

            String Type = clsFunction.funcGetValue(pclsDocument.ModFrete, "");

            String clsReturn = String.Empty;
            if (Type.Equals("0"))
            {
                clsReturn = "C";
            }
            else if (Type.Equals("1"))
            {
                clsReturn = "F";
            }
            else if (Type.Equals("2"))
            {
                clsReturn = "C";
            }
            else if (Type.Equals("3"))
            {
                clsReturn = "C";
            }
            else if (Type.Equals("9"))
            {
                clsReturn = "F";
            }

            return clsReturn;
        }
    }
}
