/*
 * Produces the printable NF-e document (DANFE) for a stored invoice XML, either exported as a PDF
 * file or handed back as a report object. Both public entry points go through
 * funcGetDanfeFrNfeAsync. It reads display settings from data parameters and asks the injected XML
 * object for the file path. It then deserializes the XML and rewrites parts of it (emission date,
 * emitter document, additional info, item descriptions, vehicle details) before wrapping it in a
 * DanfeFrNfe. The isRetry flag on the instance is shared between these calls and changes how the
 * XML is read on a second attempt. Results and errors travel in clsReturn objects rather than as
 * exceptions.
 */
using data.fiscal.io;
using NFe.Classes;
using NFe.Classes.Informacoes.Detalhe;
using NFe.Classes.Informacoes.Detalhe.ProdEspecifico;
using NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos;
using NFe.Classes.Informacoes.Observacoes;
using NFe.Danfe.Base.NFe;
using NFe.Danfe.Fast.NFe;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsPDFNFeDoc : clsAbsPdfObject, intPdfObject
    {
        /// <summary>
        /// Passed unchanged as the doRetry argument of GetDoc through funcGetFixedProc. The entry
        /// points set it before their second attempt, and the DoRetry path sets it only around its
        /// recursive call.
        /// </summary>
        public bool isRetry { get; set; }
        /// <summary>
        /// The XML object is the only source of the XML file. funcGetDanfeFrNfeAsync asks it for
        /// the binary file of kind XML and gets a path back.
        /// </summary>
        public clsPDFNFeDoc(intXmlObject pXmlObject)
        {
            _XmlObject = pXmlObject;
        }
        /// <summary>
        /// Builds the DANFE and, if the first build reports an error, tries once more with isRetry
        /// on. It then exports the result as a PDF to the path from funcGetFilePath. On success the
        /// return carries a FILEPATH value with ActionDone true. Any exception becomes an E/9999
        /// message and no path is returned.
        /// </summary>
        public async override Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, string pChave, data.fiscal.io.Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsFunction.funcSetThreadCulture();
                string varPdfPath = this.funcGetFilePath(pclsFilial, pChave);
                varclsReturnFunc = await this.funcGetDanfeFrNfeAsync(pclsFilial, pChave, pclsDoc);
                if (varclsReturnFunc.HasError)
                {
                    isRetry = true;
                    varclsReturnFunc = await this.funcGetDanfeFrNfeAsync(pclsFilial, pChave, pclsDoc);
                }
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;
                DanfeFrNfe varDanfeFrNfe = (DanfeFrNfe)varclsReturnFunc.GetObject("Object");
                varDanfeFrNfe.ExportarPdf(varPdfPath, false);
                // The report is released only after ExportarPdf has written the file, so the PDF
                // is complete before Clear and Dispose run.
                if (varDanfeFrNfe.Relatorio != null)
                {
                    varDanfeFrNfe.Relatorio.Clear();
                    varDanfeFrNfe.Relatorio.Dispose();
                }
                varDanfeFrNfe = null;
                varclsReturnFunc.Clear();
                varclsReturnFunc.AddValue(new clsValue("FILEPATH", varPdfPath));
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                string varMsgErro = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErro, ex));
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Follows the same build-and-retry sequence as funcGenerateAsync but skips the export. It
        /// returns the report from GetReport under the key Object and does not dispose it, leaving
        /// that to the caller. ActionDone is not set here, and errors are reported only as
        /// messages.
        /// </summary>
        public async Task<clsReturn> funcGetReportAsync(FilialView pclsFilial, string pChave, data.fiscal.io.Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsReturn varReturn = await this.funcGetDanfeFrNfeAsync(pclsFilial, pChave, pclsDoc);
                if (varReturn.HasError)
                {
                    isRetry = true;
                    varReturn = await this.funcGetDanfeFrNfeAsync(pclsFilial, pChave, pclsDoc);
                }
                if (varReturn.HasError)
                    return varReturn;
                DanfeFrNfe varDanfeFrNfe = (DanfeFrNfe)varReturn.GetObject("Object");
                varclsReturnFunc.AddValue(new clsValue("Object", varDanfeFrNfe.GetReport()));
            }
            catch (Exception ex)
            {
                string varMsgErro = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErro, ex));
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Prepares everything the DANFE needs and stores the resulting DanfeFrNfe under Object. A
        /// missing XML file or a failed deserialization returns an E/9999 message without throwing.
        /// Any other exception is caught and reported with the same code.
        /// </summary>
        private async Task<clsReturn> funcGetDanfeFrNfeAsync(FilialView pclsFilial, string pChave, data.fiscal.io.Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsFunction.funcSetThreadCulture();
                clsDataParameter varDataParam = new clsDataParameter();
                ConfiguracaoDanfeNfe varConfig = new ConfiguracaoDanfeNfe();
                string strCasasValor = await varDataParam.funcGetAsync("CasasDecVal", true);
                string strCasasQuantidade = await varDataParam.funcGetAsync("CasasDecQtd", true);
                // Zero or negative settings fall back to 2 decimals. For example, CasasDecVal 4
                // prints unit values with 4 places, while 0 gives 2.
                varConfig.DecimaisValorUnitario = clsFunction.funcConvStrToInt(strCasasValor);
                if (varConfig.DecimaisValorUnitario <= 0)
                    varConfig.DecimaisValorUnitario = 2;
                varConfig.DecimaisQuantidadeItem = clsFunction.funcConvStrToInt(strCasasQuantidade);
                if (varConfig.DecimaisQuantidadeItem <= 0)
                    varConfig.DecimaisQuantidadeItem = 2;
                string strUnidValor = await varDataParam.funcGetAsync("ModeloUnidValor", true);
                // Any value other than AMBOS, COMERCIAL or TRIBUTAVEL, including an empty setting,
                // prints the commercial unit.
                if (clsFunction.IsEqual(strUnidValor, "AMBOS", true))
                    varConfig.ImprimirUnidQtdeValor = ImprimirUnidQtdeValor.Ambos;
                else if (clsFunction.IsEqual(strUnidValor, "COMERCIAL", true))
                    varConfig.ImprimirUnidQtdeValor = ImprimirUnidQtdeValor.UnidadeComercial;
                else if (clsFunction.IsEqual(strUnidValor, "TRIBUTAVEL", true))
                    varConfig.ImprimirUnidQtdeValor = ImprimirUnidQtdeValor.UnidadeTributavel;
                else
                    varConfig.ImprimirUnidQtdeValor = ImprimirUnidQtdeValor.UnidadeComercial;
                string varDesenvolvedor = "https://www.emissor-nfe.example";
                string varXmlPath = await this._XmlObject.funcGetBinaryFileAsync(pclsFilial, pChave, pclsDoc, "XML");
                // The XML object returns only a path, so existence is checked here. This reports a
                // readable message naming the file instead of a deserialization exception.
                if (!File.Exists(varXmlPath))
                {
                    string varErrorToBeShown = "XML não encontrado para gerar o PDF. Arquivo : " + varXmlPath;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorToBeShown));
                    return varclsReturnFunc;
                }
                // A null result is handled below as well, in case deserialization yields nothing
                // without throwing.
                nfeProc varNfeProc = this.funcGetFixedProc(varXmlPath, isRetry);
                if (varNfeProc == null)
                {
                    string varErrorToBeShownAsWell = "Não foi possível deserializar o XML do documento. Arquivo : " + varXmlPath;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varErrorToBeShownAsWell));
                    return varclsReturnFunc;
                }
                // Runs before the DANFE is built, so the report sees a filled dhEmi even for XML
                // that only carries dEmi.
                varNfeProc = this.funcFixDtEmit(varNfeProc);
                // When the emitter has no CNPJ, it is replaced by a copy whose CNPJ field holds
                // the CPF. Later code that reads CNPJ then finds the emitter's document.
                if (varNfeProc.NFe.infNFe.emit.CNPJ == null)
                    varNfeProc.NFe.infNFe.emit = this.funcGetEmitWithDocChanged(varNfeProc.NFe.infNFe.emit);
                // Each cleanup has its own empty catch. A null infAdic throws here and is ignored,
                // and a failure on infAdFisco still lets infCpl be cleaned.
                try
                {
                    varNfeProc.NFe.infNFe.infAdic.infAdFisco = this.funcRemoveCaracter(varNfeProc.NFe.infNFe.infAdic.infAdFisco);
                }
                catch { }
                try
                {
                    varNfeProc.NFe.infNFe.infAdic.infCpl = this.funcRemoveCaracter(varNfeProc.NFe.infNFe.infAdic.infCpl);
                }
                catch { }
                // Any non-empty ComplementaryPDFDesc value turns on the extra item text; the value
                // itself is not examined.
                string varComplementaryFlag = await varDataParam.funcGetAsync("ComplementaryPDFDesc", true);
                if (!clsFunction.IsEmpty(varComplementaryFlag))
                    varNfeProc.NFe.infNFe.det = this.funcGetDetWithCorrectDescription(varNfeProc.NFe.infNFe.det);
                #region Pedido
                // The order number is added only when infCpl doesn't already contain it, so it is
                // not printed twice. Example: xPed 4510 with infCpl "Entrega rápida" becomes
                // "Entrega rápida", a line break, then "Pedido:4510". With no infAdic, one is
                // created and the text is just "Pedido:4510".
                string varCompraPedido = clsFunction.funcGetValue(varNfeProc.NFe.infNFe.compra?.xPed, "");
                if (!clsFunction.IsEmpty(varCompraPedido))
                {
                    if (!clsFunction.Contains(varNfeProc.NFe?.infNFe?.infAdic?.infCpl, varCompraPedido))
                    {
                        if (varNfeProc.NFe.infNFe.infAdic == null)
                            varNfeProc.NFe.infNFe.infAdic = new infAdic();
                        if (!clsFunction.IsEmpty(varNfeProc.NFe.infNFe.infAdic.infCpl))
                            varNfeProc.NFe.infNFe.infAdic.infCpl += Environment.NewLine;
                        varNfeProc.NFe.infNFe.infAdic.infCpl += "Pedido:" + varNfeProc.NFe.infNFe.compra?.xPed;
                    }

                }
                #endregion
                #region Veículo
                // Vehicle details are added on every build, unlike the item text gated by
                // ComplementaryPDFDesc. Because this runs afterwards, vehicle lines follow the
                // ICMS, CEST and order text in xProd.
                varNfeProc.NFe.infNFe.det = this.funcGetDeAddInfoVeic(varNfeProc.NFe.infNFe.det);
                #endregion
                DanfeFrNfe varDanfeFrNfe = new DanfeFrNfe(varNfeProc, varConfig, varDesenvolvedor);
                // Building the report can reveal problems the parse did not; in that case the whole
                // build runs again with the retry flag on, so the XML is read again and gets the
                // same adjustments and configuration before a new DanfeFrNfe replaces the first one.
                if (DoRetry(varDanfeFrNfe.GetReport()) && !isRetry)
                {
                    isRetry = true;
                    try
                    {
                        return await this.funcGetDanfeFrNfeAsync(pclsFilial, pChave, pclsDoc);
                    }
                    finally
                    {
                        isRetry = false;
                    }
                }
                if (varDanfeFrNfe != null)
                {
                    varclsReturnFunc.AddValue(new clsValue("Object", varDanfeFrNfe));
                }
                else
                {
                    string varMsgErro = "Não possível gerar o PDF para o XML " + pChave;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErro));
                }
            }
            catch (Exception ex)
            {
                string varMsgErro = "Não possível gerar o PDF para o XML " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErro, ex));
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Appends a new line to each item's xProd with ICMS ST figures, CEST and order reference,
        /// in that order. Items are changed in place and the returned list holds the same objects.
        /// Example: pICMSST 18, vBCST 100, CEST 0100100, xPed P1 and nItemPed 3 give "pIcmsST=18%
        /// vBcIcmsST=100 CEST:0100100 [ Pedido:P1 / Item: 3 ] ".
        /// </summary>
        private List<det> funcGetDetWithCorrectDescription(List<det> oldDetList)
        {
            List<det> varReturnDetList = new List<det>();
            foreach (var item in oldDetList)
            {
                string varDesc = string.Empty;
                // Items without ICMS or without a concrete ICMS type get no tax text but can still
                // receive CEST and order text.
                if (item.imposto.ICMS != null)
                {
                    if (item.imposto.ICMS.TipoICMS != null)
                        varDesc = this.funcGetIcmsStDesc(item.imposto.ICMS.TipoICMS);
                }
                if (!clsFunction.IsEmpty(item.prod.CEST))
                {
                    varDesc = varDesc + "CEST:" + item.prod.CEST + " ";
                }
                // An nItemPed of 0 is treated as no item number, so only the "[ Pedido:... ]" form
                // is printed.
                string varPedItem = System.Convert.ToString(item.prod.nItemPed);
                if (clsFunction.IsEqual(varPedItem, "0"))
                    varPedItem = string.Empty;
                if (!clsFunction.IsEmpty(item.prod.xPed) && !clsFunction.IsEmpty(varPedItem))
                {
                    varDesc = varDesc + "[ Pedido:" + item.prod.xPed + " / Item: " + varPedItem + " ] ";
                }
                else if (!clsFunction.IsEmpty(item.prod.xPed))
                {
                    varDesc = varDesc + "[ Pedido:" + item.prod.xPed + " ] ";
                }
                // Items with no extra text keep xProd unchanged, without a trailing line break.
                if (!clsFunction.IsEmpty(varDesc))
                    item.prod.xProd = item.prod.xProd + Environment.NewLine + (varDesc);
                varReturnDetList.Add(item);
            }
            return varReturnDetList;
        }
        /// <summary>
        /// Appends the vehicle lines from funcGetvarVeicDesc to xProd for items that carry a
        /// veicProd among ProdutoEspecifico. Items without prod, xProd, specific products or a
        /// vehicle are passed through untouched. Items are modified in place and keep their order.
        /// </summary>
        private List<det> funcGetDeAddInfoVeic(List<det> oldDetList)
        {
            List<det> varReturnDetList = new List<det>();
            foreach (var item in oldDetList)
            {
                if (item.prod == null) { varReturnDetList.Add(item); continue; }
                if (item.prod.xProd == null) { varReturnDetList.Add(item); continue; }
                if (item.prod.ProdutoEspecifico == null) { varReturnDetList.Add(item); continue; }
                veicProd varVeic = null;
                // The match is on the exact runtime type, and only the first veicProd found is
                // used.
                foreach (var varProdEspecifico in item.prod.ProdutoEspecifico)
                    if (varProdEspecifico.GetType().Equals(typeof(veicProd)))
                    {
                        varVeic = (veicProd)varProdEspecifico;
                        break;
                    }
                if (varVeic == null) { varReturnDetList.Add(item); continue; }
                string varModVeic = this.funcGetvarVeicDesc(varVeic);
                if (!clsFunction.IsEmpty(varModVeic))
                {
                    item.prod.xProd += varModVeic;
                    // chassi and infAdProd are turned from null into empty strings here, so these
                    // values are written back to the item.
                    varVeic.chassi = clsFunction.funcGetValue(varVeic.chassi, "");
                    item.infAdProd = clsFunction.funcGetValue(item.infAdProd, "");
                    // infAdProd is dropped when it contains the chassis number, since the chassis
                    // is now in xProd. With an empty chassis, Contains("") is true, so infAdProd
                    // is cleared as well.
                    if (item.infAdProd.Contains(varVeic.chassi))
                        item.infAdProd = string.Empty;
                    // When additional info remains, xProd ends with a line break that separates it
                    // from the vehicle lines.
                    if (!clsFunction.IsEmpty(item.infAdProd))
                        item.prod.xProd += Environment.NewLine;
                }
                varReturnDetList.Add(item);
            }
            return varReturnDetList;
        }
        /// <summary>
        /// Reads ST fields by name through reflection, because each concrete ICMS type exposes a
        /// different subset. A missing property or a null value counts as 0, and a present value
        /// must hold a decimal for the cast to succeed. Only values above zero are written, in the
        /// fixed order pRedBc, pRedBcST, pIcmsST, vBcIcmsST, vIcmsST, each followed by a space.
        /// Example: pRedBC 10 with no ST fields gives "pRedBc=10% ".
        /// </summary>
        private String funcGetIcmsStDesc(ICMSBasico icms)
        {
            string varDescSt = string.Empty;
            decimal varAliqST = 0, varVbcST = 0, varVicmsST = 0, varRedBcIcms = 0, varRedBcIcmsSt = 0;
            Type varIcmsType = icms.GetType();
            System.Reflection.PropertyInfo pAliqIcmsSt = default(PropertyInfo),
                                           pVbcIcmsSt = default(PropertyInfo),
                                           pVicmsSt = default(PropertyInfo),
                                           pRedBcIcms = default(PropertyInfo),
                                           pRedBcIcmsSt = default(PropertyInfo);

            pAliqIcmsSt = varIcmsType.GetProperty("pICMSST");
            if (pAliqIcmsSt != null)
            {
                var pAliqIcmsStValue = pAliqIcmsSt.GetValue(icms);
                if (pAliqIcmsStValue != null)
                    varAliqST = (decimal)pAliqIcmsStValue;
            }
            pRedBcIcms = varIcmsType.GetProperty("pRedBC");
            if (pRedBcIcms != null)
            {
                var pRedBcIcmsValue = pRedBcIcms.GetValue(icms);
                if (pRedBcIcmsValue != null)
                    varRedBcIcms = (decimal)pRedBcIcmsValue;
            }
            pRedBcIcmsSt = varIcmsType.GetProperty("pRedBCST");
            if (pRedBcIcmsSt != null)
            {
                var pRedBcIcmsStValue = pRedBcIcmsSt.GetValue(icms);
                if (pRedBcIcmsStValue != null)
                    varRedBcIcmsSt = (decimal)pRedBcIcmsStValue;
            }
            pVbcIcmsSt = varIcmsType.GetProperty("vBCST");
            if (pVbcIcmsSt != null)
            {
                var pVbcIcmsStValue = pVbcIcmsSt.GetValue(icms);
                if (pVbcIcmsStValue != null)
                    varVbcST = (decimal)pVbcIcmsStValue;
            }
            pVicmsSt = varIcmsType.GetProperty("vICMSST");
            if (pVicmsSt != null)
            {
                var pVicmsStValue = pVicmsSt.GetValue(icms);
                if (pVicmsStValue != null)
                    varVicmsST = (decimal)pVicmsStValue;
            }
            // Numbers are formatted with the thread culture set earlier by funcSetThreadCulture.
            if (varRedBcIcms > 0) varDescSt += $"pRedBc={varRedBcIcms}% ";
            if (varRedBcIcmsSt > 0) varDescSt += $"pRedBcST={varRedBcIcmsSt}% ";
            if (varAliqST > 0) varDescSt += $"pIcmsST={varAliqST}% ";
            if (varVbcST > 0) varDescSt += $"vBcIcmsST={varVbcST} ";
            if (varVicmsST > 0) varDescSt += $"vIcmsST={varVicmsST} ";

            return varDescSt;
        }
        /// <summary>
        /// Builds vehicle lines, each starting with a line break so they follow the product name.
        /// Operation type and condition are always written, so the result is non-empty for any
        /// non-null vehicle. Numeric fields appear only when above zero and text fields only when
        /// non-empty. nSerie is written whenever it isn't "0".
        /// </summary>
        private String funcGetvarVeicDesc(veicProd pVeic)
        {
            string varRetorno = "";
            if (pVeic == null)
                return varRetorno;
            varRetorno += $"{Environment.NewLine}Tipo da operação: {pVeic.tpOp}";
            if (!clsFunction.IsEmpty(pVeic.chassi))
                varRetorno += $"{Environment.NewLine}Chassi do veículo: {pVeic.chassi}";
            if (!clsFunction.IsEmpty(pVeic.xCor))
                varRetorno += $"{Environment.NewLine}Descrição da Cor: {pVeic.xCor}";
            if (!clsFunction.IsEmpty(pVeic.cilin))
                varRetorno += $"{Environment.NewLine}Cilindradas: {pVeic.cilin}";
            if (!clsFunction.IsEmpty(pVeic.pesoL))
                varRetorno += $"{Environment.NewLine}Peso Líquido: {pVeic.pesoL}";
            if (!clsFunction.IsEmpty(pVeic.pesoB))
                varRetorno += $"{Environment.NewLine}Peso Bruto: {pVeic.pesoB}";
            if (!clsFunction.IsEqual(pVeic.nSerie, "0"))
                varRetorno += $"{Environment.NewLine}Serial (série): {pVeic.nSerie}";
            if (!clsFunction.IsEmpty(pVeic.tpComb))
                varRetorno += $"{Environment.NewLine}Tipo de combustível: {pVeic.tpComb}";
            if (!clsFunction.IsEmpty(pVeic.nMotor))
                varRetorno += $"{Environment.NewLine}Número de Motor: {pVeic.nMotor}";
            if (!clsFunction.IsEmpty(pVeic.CMT))
                varRetorno += $"{Environment.NewLine}Capacidade Máxima de Tração: {pVeic.CMT}";
            if (pVeic.anoMod > 0)
                varRetorno += $"{Environment.NewLine}Ano Modelo de Fabricação: {pVeic.anoMod}";
            if (pVeic.anoFab > 0)
                varRetorno += $"{Environment.NewLine}Ano de fabricação: {pVeic.anoFab}";
            if (pVeic.espVeic > 0)
                varRetorno += $"{Environment.NewLine}Espécie de Veículo: {pVeic.espVeic}";
            varRetorno += $"{Environment.NewLine}Condição do Veículo: {pVeic.condVeic}";
            if (!clsFunction.IsEmpty(pVeic.cMod))
                varRetorno += $"{Environment.NewLine}Código Marca Modelo: {pVeic.cMod}";
            if (!clsFunction.IsEmpty(pVeic.cCorDENATRAN))
                varRetorno += $"{Environment.NewLine}Código da Cor: {pVeic.cCorDENATRAN}";
            if (pVeic.lota > 0)
                varRetorno += $"{Environment.NewLine}Capacidade máxima de lotação: {pVeic.lota}";

            return varRetorno;
        }
        /// <summary>
        /// Called only when CNPJ is null, so the document copied here is the CPF, placed in CNPJ.
        /// Only the listed properties are carried to the new emit, and enderEmit is the same object
        /// as in the original.
        /// </summary>
        public NFe.Classes.Informacoes.Emitente.emit funcGetEmitWithDocChanged(NFe.Classes.Informacoes.Emitente.emit oldValues)
        {
            string varEmitDoc = oldValues.CNPJ ?? oldValues.CPF;
            return new NFe.Classes.Informacoes.Emitente.emit
            {
                CNPJ = varEmitDoc,
                CNAE = oldValues.CNAE,
                CRT = oldValues.CRT,
                enderEmit = oldValues.enderEmit,
                IE = oldValues.IE,
                IEST = oldValues.IEST,
                IM = oldValues.IM,
                xFant = oldValues.xFant,
                xNome = oldValues.xNome
            };
        }
        /// <summary>
        /// Reads the file first as an nfeProc. If that throws, it reads it as a bare NFe and wraps
        /// it in a new nfeProc that has no protocol part. If both fail, the first exception is
        /// rethrown, so the caller reports the nfeProc failure.
        /// </summary>
        public nfeProc funcGetFixedProc(string varXmlPath, bool doRetry)
        {
            nfeProc varNfeProc = null;
            try
            {
                varNfeProc = this.GetDoc<nfeProc>(varXmlPath, doRetry);
            }
            catch (Exception ex)
            {
                try
                {
                    varNfeProc = new nfeProc
                    {
                        NFe = this.GetDoc<NFe.Classes.NFe>(varXmlPath, doRetry)
                    };
                }
                catch
                {
                    throw ex;
                }
            }
            return varNfeProc;
        }
        /// <summary>
        /// When dhEmi holds the default DateTimeOffset, dEmi is copied into it through the implicit
        /// DateTime conversion. A null at any level of the chain returns the object unchanged.
        /// </summary>
        public nfeProc funcFixDtEmit(nfeProc pNFeProc)
        {
            if (pNFeProc == null) return pNFeProc;

            if (pNFeProc.NFe == null) return pNFeProc;

            if (pNFeProc.NFe.infNFe == null) return pNFeProc;

            if (pNFeProc.NFe.infNFe.ide == null) return pNFeProc;
            DateTime varDtEmi = pNFeProc.NFe.infNFe.ide.dEmi;

            DateTimeOffset varDThEmi = pNFeProc.NFe.infNFe.ide.dhEmi;

            if (varDThEmi.Equals(new DateTimeOffset()))
            {
                pNFeProc.NFe.infNFe.ide.dhEmi = varDtEmi;
            }
            return pNFeProc;
        }
    }
}
