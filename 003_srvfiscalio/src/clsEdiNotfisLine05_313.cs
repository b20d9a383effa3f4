/*
 * Builds the fixed-width 313 record of the Notfis EDI output, which carries the invoice's
 * commercial data: freight type, series and number, issue date, product, volumes, values, weight,
 * tax and insurance flags, vehicle plate, freight and ICMS. Most values come from the Document;
 * the product name and the plate are read from the prod and veicTransp elements of the XML.
 * funcGetModFrete turns the document's freight-mode code into the one-letter field, and many
 * positions are filled with fixed zeros or spaces.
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
    public class clsEdiNotfisLine05_313 : clsAbsEdiObject, intEdiLine
    {
        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
        {
            clsReturn clsReturn_ = new clsReturn();

            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");

                StringBuilder stringBuilder_ = new StringBuilder();
                stringBuilder_.Append("313");
                //Contrato nulo
                stringBuilder_.Append(' ', 15);
                //Quantidade de romaneio
                stringBuilder_.Append(' ', 7);
                stringBuilder_.Append('0');
                stringBuilder_.Append('0');

                //Tipo de frete [C= CIF , F=FOB]
                stringBuilder_.Append(funcGetModFrete(pclsDocument));

                //Série Cte
                String info = clsFunction.funcClearSpecialCaracter(pclsDocument.Serie);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 3).PadRight(3, ' '));

                //Numero do Cte
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.Num);
                // The number is zero-padded to 8 characters, so "1234" becomes "00001234".
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 8).PadLeft(8, '0'));

                //Data de emissão do Cte
                DateTime dateTime_ = clsFunction.funcGetDate(pclsDocument.DtEmi);
                // funcGetDate converts DtEmi into a DateTime, and the ddMMyyyy format makes it 8
                // characters long.
                stringBuilder_.Append(dateTime_.ToString("ddMMyyyy"));

                //Produto
                info = _clsXmlHelper.Get(pXmlObject, "prod", "xProd");
                info = clsFunction.funcClearSpecialCaracter(info);
                // xProd is read from the prod element and fills 15 characters; VolEspec follows in
                // another 15-character field.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 15).PadRight(15, ' '));
                //Descrição 
                info = clsFunction.funcGetValue(pclsDocument.VolEspec, "");
                info = clsFunction.funcClearSpecialCaracter(info);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 15).PadRight(15, ' '));
                //Quantidade de volumes
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.VolQuant);
                // Volume quantity, invoice value, gross weight, insured value, freight and ICMS
                // are written with all special characters removed, cut to their width and then
                // zero-padded on the left, as the other EDI records fit their numbers.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 7).PadLeft(7, '0'));

                //Valor da nota fiscal
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.Valor);
                // A value of "150" is written as "000000000000150".
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 15).PadLeft(15, '0'));

                //peso tonelada 11,3
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.VolPesoB);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 7).PadLeft(7, '0'));

                //preencher campo com zeros -- MANIFESTO INTERNACIONAL
                stringBuilder_.Append('0', 5);

                //Tributada
                if (clsFunction.funcConvStrToDouble(pclsDocument.ValorICMS, true) > 0)
                {
                    // 'S' is written when ValorICMS converts to a positive number. Zero, a
                    // negative amount, or text that converts to 0 gives 'N'.
                    stringBuilder_.Append('S');
                }
                else
                {
                    stringBuilder_.Append('N');
                }

                //Apolice do seguro averbado
                if (clsFunction.funcConvStrToDouble(pclsDocument.VlrTotSeg, true) > 0)
                {
                    // The same rule applied to VlrTotSeg gives the insurance flag, and VlrTotSeg
                    // is also the source of the total cargo value written next.
                    stringBuilder_.Append('S');
                }
                else
                {
                    stringBuilder_.Append('N');
                }

                //Valor total da carga
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.VlrTotSeg);
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 15).PadLeft(15, '0'));
                //Valor unitário da mercadoria
                stringBuilder_.Append('0', 15);
                //placa do veiculo
                info = _clsXmlHelper.Get(pXmlObject, "veicTransp", "placa");
                info = clsFunction.funcClearSpecialCaracter(info);
                // The plate from veicTransp is padded with spaces to fill 7 characters.
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 7).PadRight(7, ' '));
                //Unidade da medida de capacidade
                stringBuilder_.Append(' ');
                //Capacidade Volumetrica
                stringBuilder_.Append("0".PadLeft(15, '0'));
                //Tamanho do veiculo
                stringBuilder_.Append("0".PadLeft(15, '0'));
                //Valor Unitário
                stringBuilder_.Append("0".PadLeft(15, '0'));
                //Valor Frete
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.VlrTotFrete);
                // Freight comes from VlrTotFrete and is zero-padded to 15 characters; the ICMS
                // indicator that follows is always "I".
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 15).PadLeft(15, '0'));
                //Indicador do ICMS
                stringBuilder_.Append("I");
                //Valor do ICMS
                info = clsFunction.funcClearSpecialCaracter(pclsDocument.ValorICMS);
                // ICMS gets a 10-character field, narrower than the other values, so "150" becomes
                // "0000000150".
                stringBuilder_.Append(clsFunction.funcSubString(info, 0, 10).PadLeft(10, '0'));
                //Valor Seguro Facultativo
                stringBuilder_.Append("0".PadLeft(10, '0'));
                //indicador do seguro facultativo
                stringBuilder_.Append(' ');
                // 44 trailing spaces close the record after the one-space insurance indicator.
                stringBuilder_.Append(' ', 44);

                clsReturn_.AddValue(new clsValue("LINE", stringBuilder_));

            }
            catch (Exception exc)
            {
                String erro = "Não possível gerar o EDI Notfis para o XML " + pclsDocument.Chave;
                // Any exception raised while building the record ends here. The returned clsReturn
                // then holds this E/9999 message and no LINE value.
                clsReturn_.AddMessage(new clsMessage("E", "9999", erro, exc, ""));
            }

            return clsReturn_;
        }

        /// <summary>
        /// Maps the document's freight-mode code to the letter written in the 313 record: "0", "2"
        /// and "3" give "C", and "1" and "9" give "F". Any other code, including an empty one,
        /// returns an empty string. In that case no character is appended at this position, and
        /// every later field of the record sits one place earlier.
        /// </summary>
        private string funcGetModFrete(Document pclsDocument)
        {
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
