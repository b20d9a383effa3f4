/*
 * Renders the 322 records of a CONEMB file, one for each group of up to 40 referenced documents. A
 * prefix is built once from the document row, the value list from funcGetDocValueListAsync and the
 * parties' IDs, reaching 232 characters when every field fills its width. The referenced NFe, NF
 * and other documents are read from the CTe XML and packed into 440-character blocks. Each block
 * is written between the prefix and a shared tail. Money values are formatted with two decimals
 * under pt-BR culture and stripped of separators, so the decimal point is implied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsEdiConembLine04_322 : clsAbsEdiObject, intEdiLine
    {
        /// <summary>
        /// The base class receives a name built from the key.
        /// </summary>
        public clsEdiConembLine04_322(bool withTrace, string pChave)
            : base("CONEMB_" + pChave)
        {
            _withTrace = withTrace;
        }

        public async Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                // The trace calls record the thread culture before and after the switch, since the
                // number formatting below depends on it.
                funcTrace($@"Cultura atual da thread: {Thread.CurrentThread.CurrentCulture.Name}", "funcGetLineAsync");
                funcTrace($@"Cultura atual da thread de tela: {Thread.CurrentThread.CurrentUICulture.Name}", "funcGetLineAsync");

                CultureInfo culture = CultureInfo.CreateSpecificCulture("pt-BR");

                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;

                funcTrace($@"Cultura atual da thread após mudança: {Thread.CurrentThread.CurrentCulture.Name}", "funcGetLineAsync");
                funcTrace($@"Cultura atual da thread de tela após mudança: {Thread.CurrentThread.CurrentUICulture.Name}", "funcGetLineAsync");

                var varFileLine = new StringBuilder();

                var varFileLineBegin = new StringBuilder();
                varFileLineBegin.Append("322");
                varFileLineBegin.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.EmitxMun), 0, 10).PadRight(10, ' '));
                varFileLineBegin.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.Serie), 0, 5).PadRight(5, ' '));
                varFileLineBegin.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.Num), 0, 12).PadRight(12, ' '));
                varFileLineBegin.Append(clsFunction.funcSubString(clsFunction.funcGetDate(pclsDocument.DtEmi).ToString("ddMMyyyy"), 0, 8).PadRight(8, ' '));

                var sVarTomaEntID = clsFunction.funcClearSpecialCaracter(clsFunction.funcGetValue(pclsDocument.TomaID, ""));
                var sVarRemetEntID = clsFunction.funcClearSpecialCaracter(clsFunction.funcGetValue(pclsDocument.RemeteID, ""));
                var sVarExportEntID = clsFunction.funcClearSpecialCaracter(clsFunction.funcGetValue(pclsDocument.ExpediID, ""));

                // C is written when the taker's cleaned ID equals the sender's or the shipper's,
                // including when both compared IDs are empty strings; otherwise F.
                if (sVarTomaEntID.Equals(sVarRemetEntID) || sVarTomaEntID.Equals(sVarExportEntID))
                {
                    varFileLineBegin.Append("C");
                }
                else
                {
                    varFileLineBegin.Append("F");
                }

                var varclsReturnDocumento = await funcGetDocValueListAsync(pclsDocument, pXmlObject);

                // An error from the value list is returned as is, so no partial 322 record is
                // produced.
                if (varclsReturnDocumento.HasError)
                {
                    return varclsReturnDocumento;
                }

                var varclsDocValueList = (clsEdiObjTypeList)varclsReturnDocumento.GetObject("DOCLIST");

                // Weight comes from the value list at width 7 with fill 0.
                varFileLineBegin.Append(varclsDocValueList.funcGet(enEdiValueType.DocOutEdiWeight, 7, '0'));

                funcTrace("Valor do frete salvo no BD " + pclsDocument.Valor, "funcGetLineAsync");

                var nDocFreteValor = clsFunction.funcConvStrToDouble(pclsDocument.Valor, true);

                funcTrace($@"Valor do frete após conversão para ponto flutuante: {nDocFreteValor}", "funcGetLineAsync");

                // Under pt-BR, 1234.5 formats as 1234,50; stripping separators gives 123450 and
                // the zero padding 000000000123450, with two implied decimals.
                var cDocFreteVal = String.Format("{0:0.00}", nDocFreteValor);

                funcTrace("Valor do frete após aplicação de formatação: " + cDocFreteVal, "funcGetLineAsync");

                var cDocFreteValor = clsFunction.funcClearSpecialCaracter(cDocFreteVal);

                funcTrace("Valor do frete após limpeza de caracteres especiais: " + cDocFreteValor, "funcGetLineAsync");

                varFileLineBegin.Append(clsFunction.funcSubString(cDocFreteValor, 0, 15).PadLeft(15, '0'));

                funcTrace($@"Linha gerada até o valor de frete: {varFileLineBegin}", "funcGetLineAsync");                

                var nDocBaseCalculoIcms = clsFunction.funcConvStrToDouble(pclsDocument.BaseICMS, true);

                // The ICMS base takes the same two-decimal, separator-free, 15-wide form as the
                // freight value.
                var cDocBasicMsVal = String.Format($@"{nDocBaseCalculoIcms:0.00}");

                var cDocBaseCalculoIcms = clsFunction.funcClearSpecialCaracter(cDocBasicMsVal);

                varFileLineBegin.Append(clsFunction.funcSubString(cDocBaseCalculoIcms, 0, 15).PadLeft(15, '0'));

                var nDocTaxaIcms = clsFunction.funcConvStrToDouble(pclsDocument.TaxaICMS, true);

                var cDocTaxaIcmsVal = String.Format("{0:0.00}", nDocTaxaIcms);

                var cDocTaxaIcms = clsFunction.funcClearSpecialCaracter(cDocTaxaIcmsVal);

                // The rate field is only four wide: 12 becomes 12,00 then 1200, and 7.5 becomes
                // 7,50 then 750, padded to 0750.
                varFileLineBegin.Append(clsFunction.funcSubString(cDocTaxaIcms, 0, 4).PadLeft(4, '0'));

                funcTrace("Valor do Icms salvo no BD " + pclsDocument.ValorICMS, "funcGetLineAsync");

                var nDocIcmsValor = clsFunction.funcConvStrToDouble(pclsDocument.ValorICMS, true);

                funcTrace($@"Valor do Icms após conversão para ponto flutuante: {nDocIcmsValor}", "funcGetLineAsync");

                var cDocIcmsVal = String.Format("{0:0.00}", nDocIcmsValor);

                funcTrace("Valor do Icms após aplicação de formatação: " + cDocIcmsVal, "funcGetLineAsync");

                var cDocIcmsValor = clsFunction.funcClearSpecialCaracter(cDocIcmsVal);

                funcTrace("Valor do Icms após limpeza de caracteres especiais: " + cDocIcmsValor, "funcGetLineAsync");

                varFileLineBegin.Append(clsFunction.funcSubString(cDocIcmsValor, 0, 15).PadLeft(15, '0'));                

                funcTrace($@"Linha gerada até o valor de icms: {varFileLineBegin}", "funcGetLineAsync");

                // Seven further amounts come from the value list in this fixed order, each 15 wide
                // and zero-filled.
                varFileLineBegin.Append(varclsDocValueList.funcGet(enEdiValueType.DocOutFreightWgtVol, 15, '0'));
                varFileLineBegin.Append(varclsDocValueList.funcGet(enEdiValueType.DocOutFreightValue, 15, '0'));
                varFileLineBegin.Append(varclsDocValueList.funcGet(enEdiValueType.DocOutTollValue, 15, '0'));
                varFileLineBegin.Append(varclsDocValueList.funcGet(enEdiValueType.DocOutDispatchValue, 15, '0'));
                varFileLineBegin.Append(varclsDocValueList.funcGet(enEdiValueType.DocOutSecCatValue, 15, '0'));
                varFileLineBegin.Append(varclsDocValueList.funcGet(enEdiValueType.DocOutItrValue, 15, '0'));
                varFileLineBegin.Append(varclsDocValueList.funcGet(enEdiValueType.DocOutAdemeValue, 15, '0'));

                // CST 60 writes 1; any other value writes 2.
                if (clsFunction.funcGetValue(pclsDocument.CdCstICMS, "").Equals("60"))
                {
                    varFileLineBegin.Append("1");
                }
                else
                {
                    varFileLineBegin.Append("2");
                }

                // Three spaces follow the flag before the issuer ID, which here is right-padded
                // with spaces, unlike the zero-padded ID in the 321 record.
                varFileLineBegin.Append("   ");

                varFileLineBegin.Append(clsFunction.funcSubString(clsFunction.funcClearSpecialCaracter(pclsDocument.EmitID), 0, 14).PadRight(14, ' '));

                var sVarExpediID = clsFunction.funcClearSpecialCaracter(pclsDocument.ExpediID);
                var sVarRemetID = clsFunction.funcClearSpecialCaracter(pclsDocument.RemeteID);

                // The shipper's ID is used when present, otherwise the sender's.
                if (!String.IsNullOrEmpty(sVarExpediID))
                {
                    varFileLineBegin.Append(clsFunction.funcSubString(sVarExpediID, 0, 14).PadRight(14, ' '));
                }
                else
                {
                    varFileLineBegin.Append(clsFunction.funcSubString(sVarRemetID, 0, 14).PadRight(14, ' '));
                }

                // Reference entries are 11 characters each, and funcGetDocLineList groups them 40
                // to a block.
                var varRefDocList = funcGetDocRefList(pXmlObject);
                var varLineDocList = funcGetDocLineList(varRefDocList);
                // The tail is the same for every 322 record: CFOP 5, taker ID 14, model 2 and the
                // key padded to 44, 65 characters in all.
                var varLineEndDoc = new StringBuilder();
                var cCFOP = clsFunction.funcClearSpecialCaracter(pclsDocument.CFOPList);
                varLineEndDoc.Append(clsFunction.funcSubString(cCFOP, 0, 5).PadRight(5, ' '));
                var cCteToma = clsFunction.funcClearSpecialCaracter(pclsDocument.TomaID);
                varLineEndDoc.Append(clsFunction.funcSubString(cCteToma, 0, 14).PadRight(14, ' '));
                var CteModel = clsFunction.funcClearSpecialCaracter(pclsDocument.Model);
                varLineEndDoc.Append(clsFunction.funcSubString(CteModel, 0, 2).PadRight(2, ' '));
                var cCteChave = clsFunction.funcClearSpecialCaracter(pclsDocument.Chave);
                varLineEndDoc.Append(clsFunction.funcGetDFeKey(cCteChave).PadRight(44, ' '));
                var nLineCounter = 0;

                // Each block yields one record appended to the same builder with no separator
                // added between records; the whole set is returned as a single LINE value.
                foreach (var sLiinDoc in varLineDocList)
                {
                    varFileLine.Append($"{varFileLineBegin}{sLiinDoc}");
                    varFileLine.Append(funcGetCTeAction(pclsDocument));
                    varFileLine.Append(funcGetCTeType(pclsDocument));
                    nLineCounter++;

                    // Every record but the last carries C before the tail, and the last carries a
                    // space; with 45 references there are two records, flagged C and then space.
                    if (!varLineDocList.Count.Equals(nLineCounter))
                    {
                        varFileLine.Append('C');
                    }
                    else
                    {
                        varFileLine.Append(' ');
                    }

                    varFileLine.Append(varLineEndDoc);
                }

                funcTraceDivider();

                varclsReturnFunc.AddValue(new clsValue("LINE", varFileLine));
            }
            catch (Exception ex)
            {
                var sMessage = "Não possível gerar o EDI Conemb para o XML " + pclsDocument.Chave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", sMessage, ex, ""));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Pads the reference list with blank entries, three spaces and eight zeros, up to a
        /// multiple of 40, and cuts it into blocks of 40. An empty list still gives one block of 40
        /// blank entries. 40 references give one block, and 45 give two, the second holding
        /// references 41 to 45 and 35 blank entries.
        /// </summary>
        private List<string> funcGetDocLineList(List<string> pDocRefList)
        {
            var bContinue = false;
            var nCounter = 0;
            var vaLinelList = new List<String>();
            var csTemplLine = String.Empty;

            while (!bContinue)
            {
                if (nCounter < pDocRefList.Count)
                {
                    csTemplLine += pDocRefList[nCounter];
                }
                else
                {
                    csTemplLine += "   00000000";
                }

                nCounter++;

                // The end of the list is checked only at a block boundary, which is what forces
                // the final block to be padded to a full 40 entries.
                if (nCounter % 40 == 0)
                {
                    vaLinelList.Add(csTemplLine);
                    csTemplLine = String.Empty;
                    if (nCounter >= pDocRefList.Count)
                    {
                        bContinue = true;
                        break;
                    }
                }
            }

            return vaLinelList;
        }
        /// <summary>
        /// Collects one entry per referenced document, in order: all infNFe elements, then all
        /// infNF, then all infOutros, matched at any depth of the XML.
        /// </summary>
        private List<String> funcGetDocRefList(XmlDocument pXmlObject)
        {
            //nfe
            var vDocList = new List<String>();
            foreach (XmlNode xmlItem in pXmlObject.GetElementsByTagName("infNFe"))
            {
                if (xmlItem["chave"] != null)
                {
                    var cDocKey = clsFunction.funcGetValue(xmlItem["chave"].InnerText, "");
                    if (!String.IsNullOrEmpty(cDocKey))
                    {
                        // Takes 3 characters at offset 22 and 8 at offset 26 of the NFe key. The
                        // series goes through an integer, so leading zeros drop and 001 becomes 1
                        // followed by two spaces, while the number keeps its characters as they
                        // are.
                        var philas = clsFunction.funcSubString(cDocKey, 22, 3);
                        var pnf = clsFunction.funcSubString(cDocKey, 26, 8);

                        var iSerie = clsFunction.funcConvStrToInt(philas);
                        var cTemplLine = iSerie.ToString().PadRight(3, ' ') + pnf;
                        if (!String.IsNullOrEmpty(cTemplLine))
                        {
                            vDocList.Add(cTemplLine);
                        }
                    }
                }
            }
            //nf
            foreach (XmlNode xmlItem in pXmlObject.GetElementsByTagName("infNF"))
            {
                var cDocSerie = "";
                if (xmlItem["serie"] != null)
                {
                    cDocSerie = xmlItem["serie"].InnerText;
                }
                var cDocNumb = "";
                if (xmlItem["nDoc"] != null)
                {
                    cDocNumb = xmlItem["nDoc"].InnerText;
                }
                // For infNF both series and number pass through integers, and the number is
                // zero-padded to 8, so series 2 and number 345 give 2, two spaces and 00000345.
                var iTempText = clsFunction.funcConvStrToInt(cDocSerie);
                var cSerie = iTempText.ToString().PadRight(3, ' ');
                iTempText = clsFunction.funcConvStrToInt(cDocNumb);
                var cTemplLine = cSerie + iTempText.ToString().PadLeft(8, '0');
                if (!String.IsNullOrEmpty(cTemplLine))
                {
                    vDocList.Add(cTemplLine);
                }
            }

            foreach (XmlElement xmlItem in pXmlObject.GetElementsByTagName("infOutros"))
            {
                if (xmlItem["nDoc"] != null)
                {
                    var cDocNumb = xmlItem["nDoc"].InnerText;
                    if (!String.IsNullOrEmpty(cDocNumb))
                    {
                        // Other documents get a blank three-character series before the
                        // zero-padded number.
                        var cSerie = "   ";
                        var iTempText = clsFunction.funcConvStrToInt(cDocNumb);
                        var cTemplLine = cSerie + iTempText.ToString().PadLeft(8, '0');
                        vDocList.Add(cTemplLine);
                    }
                }
            }

            return vDocList;
        }

        public override Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, Channel pclsChannel, string pChave, Document pclsDoc, bool pSimulate = false)
        {
            throw new NotSupportedException();
        }
    }
}
