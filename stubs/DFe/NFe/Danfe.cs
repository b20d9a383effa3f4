// Stand-in for the document-model library's DANFE renderers (namespaces NFe.Danfe.Base..., NFe.Danfe.Fast...):
// DanfeFrNfe (NF-e) and DanfeFrNfce (NFC-e) build a FastReport report of the document's key fields, parties,
// items, totals, transport, additional information and protocol as text, and export it to PDF.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DFe.Utils;
using FastReport;
using FastReport.Export.Pdf;
using NFe.Classes;
using NFe.Classes.Informacoes.Detalhe;
using NFe.Danfe.Base.NFCe;
using NFe.Danfe.Base.NFe;

namespace NFe.Danfe.Base.NFe
{
    /// <summary>Which unit, quantity and unit value the item lines print.</summary>
    public enum ImprimirUnidQtdeValor
    {
        UnidadeComercial,
        UnidadeTributavel,
        Ambos
    }

    public class ConfiguracaoDanfeNfe
    {
        public int DecimaisValorUnitario { get; set; } = 2;

        public int DecimaisQuantidadeItem { get; set; } = 2;

        public ImprimirUnidQtdeValor ImprimirUnidQtdeValor { get; set; } = ImprimirUnidQtdeValor.UnidadeComercial;
    }
}

namespace NFe.Danfe.Base.NFCe
{
    public enum NfceDetalheVendaNormal
    {
        DuasLinhas
    }

    public enum NfceDetalheVendaContigencia
    {
        DuasLinhas
    }

    public enum NfceModoImpressao
    {
        Retrato
    }

    public enum NfceLayoutQrCode
    {
        Abaixo
    }

    public class ConfiguracaoDanfeNfce
    {
        public ConfiguracaoDanfeNfce(NfceDetalheVendaNormal detalheVendaNormal, NfceDetalheVendaContigencia detalheVendaContigencia,
            byte[] logomarca, bool imprimeDescontoItem, float margemEsquerda, float margemDireita,
            NfceModoImpressao modoImpressao, bool documentoCancelado, NfceLayoutQrCode layoutQrCode,
            global::NFe.Classes.Informacoes.Identificacao.VersaoQrCode versaoQrCode)
        {
            DetalheVendaNormal = detalheVendaNormal;
            DetalheVendaContigencia = detalheVendaContigencia;
            Logomarca = logomarca;
            ImprimeDescontoItem = imprimeDescontoItem;
            MargemEsquerda = margemEsquerda;
            MargemDireita = margemDireita;
            ModoImpressao = modoImpressao;
            DocumentoCancelado = documentoCancelado;
            LayoutQrCode = layoutQrCode;
            VersaoQrCode = versaoQrCode;
        }

        public NfceDetalheVendaNormal DetalheVendaNormal { get; set; }
        public NfceDetalheVendaContigencia DetalheVendaContigencia { get; set; }
        public byte[] Logomarca { get; set; }
        public bool ImprimeDescontoItem { get; set; }
        /// <summary>Margins in millimetres.</summary>
        public float MargemEsquerda { get; set; }
        public float MargemDireita { get; set; }
        public NfceModoImpressao ModoImpressao { get; set; }
        public bool DocumentoCancelado { get; set; }
        public NfceLayoutQrCode LayoutQrCode { get; set; }
        public global::NFe.Classes.Informacoes.Identificacao.VersaoQrCode VersaoQrCode { get; set; }
    }
}

namespace NFe.Danfe.Fast
{
    /// <summary>Common part of the DANFE renderers: the report, its preparation and the PDF export.</summary>
    public abstract class DanfeBase
    {
        /// <summary>The FastReport report of the document.</summary>
        public Report Relatorio { get; protected set; }

        /// <summary>The report, prepared.</summary>
        public Report GetReport()
        {
            Relatorio.Prepare();
            return Relatorio;
        }

        /// <summary>Writes the PDF; with descartarRelatorio the report is disposed afterwards.</summary>
        public void ExportarPdf(string arquivo, bool descartarRelatorio = false)
        {
            Relatorio.Prepare();
            Relatorio.Export(new PDFExport { ShowProgress = false }, arquivo);
            if (descartarRelatorio) Relatorio.Dispose();
        }

        /// <summary>Writes the PDF to a stream.</summary>
        public void ExportarPdf(Stream saida)
        {
            Relatorio.Prepare();
            Relatorio.Export(new PDFExport { ShowProgress = false }, saida);
        }

        internal static string Numero(decimal pValor, int pDecimais)
        {
            return pValor.ToString("N" + Math.Max(0, pDecimais), CultureInfo.CurrentCulture);
        }

        internal static string Documento(string pCNPJ, string pCPF)
        {
            return !string.IsNullOrEmpty(pCNPJ) ? pCNPJ : pCPF;
        }

        /// <summary>ICMS fields of a variant read by name, since each variant carries a different set.</summary>
        internal static string TextoIcms(object pIcms)
        {
            if (pIcms == null) return string.Empty;
            string varTexto = string.Empty;
            foreach (string varCampo in new[] { "orig", "CST", "CSOSN", "vBC", "pICMS", "vICMS", "vBCST", "vICMSST" })
            {
                PropertyInfo varProp = pIcms.GetType().GetProperty(varCampo);
                object varValor = varProp?.GetValue(pIcms);
                if (varValor != null && Convert.ToString(varValor, CultureInfo.CurrentCulture).Length > 0)
                    varTexto += varCampo + " " + Convert.ToString(varValor, CultureInfo.CurrentCulture) + "  ";
            }
            return varTexto.Trim();
        }

        internal static string Emissao(global::NFe.Classes.Informacoes.Identificacao.ide pIde)
        {
            if (pIde == null) return null;
            if (pIde.dhEmi != default(DateTimeOffset)) return pIde.dhEmi.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            return pIde.dEmi == DateTime.MinValue ? null : pIde.dEmi.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        internal static string Chave(nfeProc pProc)
        {
            string varChave = pProc?.protNFe?.infProt?.chNFe;
            if (string.IsNullOrEmpty(varChave)) varChave = pProc?.NFe?.infNFe?.Id;
            return RelatorioFrx.FormatarChave(varChave);
        }
    }
}

namespace NFe.Danfe.Fast.NFe
{
    /// <summary>DANFE of an NF-e (model 55), A4 portrait.</summary>
    public class DanfeFrNfe : global::NFe.Danfe.Fast.DanfeBase
    {
        public DanfeFrNfe(nfeProc proc, ConfiguracaoDanfeNfe configuracaoDanfeNfe, string desenvolvedor)
        {
            if (proc?.NFe?.infNFe == null) throw new ArgumentException("Documento sem infNFe.", nameof(proc));
            var varInf = proc.NFe.infNFe;
            var varCfg = configuracaoDanfeNfe ?? new ConfiguracaoDanfeNfe();
            var varFrx = new RelatorioFrx(210f, 297f, 10f, 10f);
            varFrx.Titulo("DANFE - Documento Auxiliar da Nota Fiscal Eletrônica");
            if (varInf.ide?.tpAmb == "2") varFrx.Linha("SEM VALOR FISCAL - EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO", 8f, true, "Center");
            // The stub prints the access key only as text; the library's NF-e DANFE also draws it
            // as a barcode.
            varFrx.Campo("Chave de acesso", Chave(proc));
            varFrx.Campo("Número", varInf.ide?.nNF);
            varFrx.Campo("Série", varInf.ide?.serie);
            varFrx.Campo("Emissão", Emissao(varInf.ide));
            varFrx.Campo("Tipo", varInf.ide?.tpNF == "0" ? "0 - Entrada" : varInf.ide?.tpNF == "1" ? "1 - Saída" : varInf.ide?.tpNF);
            varFrx.Campo("Natureza da operação", varInf.ide?.natOp);
            var varProt = proc.protNFe?.infProt;
            if (varProt != null) varFrx.Campo("Protocolo de autorização", (varProt.nProt + " " + varProt.dhRecbto).Trim());

            varFrx.Secao("EMITENTE");
            varFrx.Campo("Nome / Razão social", varInf.emit?.xNome);
            varFrx.Campo("Nome fantasia", varInf.emit?.xFant);
            varFrx.Campo("CNPJ / CPF", Documento(varInf.emit?.CNPJ, varInf.emit?.CPF));
            varFrx.Campo("Inscrição estadual", varInf.emit?.IE);
            varFrx.Campo("IE do substituto tributário", varInf.emit?.IEST);
            varFrx.Campo("Inscrição municipal", varInf.emit?.IM);
            var varEndEmit = varInf.emit?.enderEmit;
            if (varEndEmit != null)
            {
                varFrx.Campo("Endereço", RelatorioFrx.Endereco(varEndEmit.xLgr, varEndEmit.nro, varEndEmit.xCpl, varEndEmit.xBairro, varEndEmit.xMun, varEndEmit.UF, varEndEmit.CEP));
                varFrx.Campo("Fone", varEndEmit.fone);
            }

            varFrx.Secao("DESTINATÁRIO / REMETENTE");
            varFrx.Campo("Nome / Razão social", varInf.dest?.xNome);
            varFrx.Campo("CNPJ / CPF", Documento(varInf.dest?.CNPJ, varInf.dest?.CPF));
            varFrx.Campo("Inscrição estadual", varInf.dest?.IE);
            var varEndDest = varInf.dest?.enderDest;
            if (varEndDest != null)
                varFrx.Campo("Endereço", RelatorioFrx.Endereco(varEndDest.xLgr, varEndDest.nro, varEndDest.xCpl, varEndDest.xBairro, varEndDest.xMun, varEndDest.UF, varEndDest.CEP));

            var varTot = varInf.total?.ICMSTot;
            if (varTot != null)
            {
                varFrx.Secao("CÁLCULO DO IMPOSTO");
                varFrx.Linha(string.Format("Base ICMS {0}  Valor ICMS {1}  Base ICMS ST {2}  Valor ICMS ST {3}",
                    Numero(varTot.vBC, 2), Numero(varTot.vICMS, 2), Numero(varTot.vBCST, 2), Numero(varTot.vST, 2)));
                varFrx.Linha(string.Format("Valor dos produtos {0}  Frete {1}  Desconto {2}  Valor total da nota {3}",
                    Numero(varTot.vProd, 2), Numero(varTot.vFrete, 2), Numero(varTot.vDesc, 2), Numero(varTot.vNF, 2)));
            }

            var varTransp = varInf.transp;
            if (varTransp != null)
            {
                varFrx.Secao("TRANSPORTADOR / VOLUMES TRANSPORTADOS");
                varFrx.Campo("Modalidade do frete", varTransp.modFrete);
                varFrx.Campo("Nome / Razão social", varTransp.transporta?.xNome);
                varFrx.Campo("CNPJ / CPF", Documento(varTransp.transporta?.CNPJ, varTransp.transporta?.CPF));
                varFrx.Campo("Inscrição estadual", varTransp.transporta?.IE);
                varFrx.Campo("Município / UF", string.Join("/", new[] { varTransp.transporta?.xMun, varTransp.transporta?.UF }.Where(s => !string.IsNullOrEmpty(s))));
            }

            varFrx.Secao("DADOS DOS PRODUTOS / SERVIÇOS");
            foreach (det varDet in varInf.det ?? Enumerable.Empty<det>())
            {
                prod varProd = varDet.prod;
                if (varProd == null) continue;
                varFrx.Linha(varDet.nItem + "  " + varProd.cProd + "  " + varProd.xProd, 7f, true);
                string varNcmCfop = "NCM " + varProd.NCM + "  CFOP " + varProd.CFOP;
                if (varCfg.ImprimirUnidQtdeValor != ImprimirUnidQtdeValor.UnidadeTributavel)
                    varFrx.Linha(varNcmCfop + "  " + varProd.uCom + "  Qtde " + Numero(varProd.qCom, varCfg.DecimaisQuantidadeItem)
                        + "  Vl. unit. " + Numero(varProd.vUnCom, varCfg.DecimaisValorUnitario) + "  Vl. total " + Numero(varProd.vProd, 2));
                if (varCfg.ImprimirUnidQtdeValor != ImprimirUnidQtdeValor.UnidadeComercial)
                    varFrx.Linha(varNcmCfop + "  " + varProd.uTrib + "  Qtde trib. " + Numero(varProd.qTrib, varCfg.DecimaisQuantidadeItem)
                        + "  Vl. unit. trib. " + Numero(varProd.vUnTrib, varCfg.DecimaisValorUnitario) + "  Vl. total " + Numero(varProd.vProd, 2));
                string varIcms = TextoIcms(varDet.imposto?.ICMS?.TipoICMS);
                if (varIcms.Length > 0) varFrx.Linha("ICMS: " + varIcms);
                if (!string.IsNullOrWhiteSpace(varDet.infAdProd)) varFrx.Linha(varDet.infAdProd);
            }

            varFrx.Secao("DADOS ADICIONAIS");
            varFrx.Campo("Informações complementares", varInf.infAdic?.infCpl);
            varFrx.Campo("Reservado ao fisco", varInf.infAdic?.infAdFisco);
            varFrx.Linha(string.Empty);
            varFrx.Linha(desenvolvedor ?? string.Empty, 6f);

            // The stub builds the layout in code through RelatorioFrx, unlike the library, which
            // loads its DANFE layout from an FRX template.
            Relatorio = varFrx.CriarRelatorio();
            Relatorio.RegisterData(new[] { proc }, "NFe", 20);
        }
    }
}

namespace NFe.Danfe.Fast.NFCe
{
    /// <summary>DANFE of an NFC-e (model 65), 80 mm roll.</summary>
    public class DanfeFrNfce : global::NFe.Danfe.Fast.DanfeBase
    {
        /// <param name="cIdToken">CSC token id; the QR code printed is the one issued in infNFeSupl.</param>
        /// <param name="csc">CSC; the QR code printed is the one issued in infNFeSupl.</param>
        /// <param name="arquivoRelatorio">Custom FRX template; this build has only the built-in layout.</param>
        /// <param name="textoRodape">Text printed at the foot.</param>
        public DanfeFrNfce(nfeProc proc, ConfiguracaoDanfeNfce configuracaoDanfeNfce, string cIdToken, string csc, string arquivoRelatorio = "", string textoRodape = "")
        {
            if (proc?.NFe?.infNFe == null) throw new ArgumentException("Documento sem infNFe.", nameof(proc));
            var varInf = proc.NFe.infNFe;
            var varCfg = configuracaoDanfeNfce;
            // Of the configuration, this stub reads only the margins and DocumentoCancelado; the
            // logo, item discount, sale-detail modes, print mode and QR layout are stored but
            // never printed, unlike the library, which uses them in its NFC-e layout.
            var varFrx = new RelatorioFrx(80f, 297f, varCfg?.MargemEsquerda ?? 4.5f, varCfg?.MargemDireita ?? 4.5f);
            varFrx.Linha(varInf.emit?.xNome, 8f, true, "Center");
            varFrx.Linha("CNPJ: " + Documento(varInf.emit?.CNPJ, varInf.emit?.CPF) + "  IE: " + varInf.emit?.IE, 6f, false, "Center");
            var varEnd = varInf.emit?.enderEmit;
            if (varEnd != null)
                varFrx.Linha(RelatorioFrx.Endereco(varEnd.xLgr, varEnd.nro, varEnd.xCpl, varEnd.xBairro, varEnd.xMun, varEnd.UF, varEnd.CEP), 6f, false, "Center");
            varFrx.Linha("Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica", 7f, true, "Center");
            if (varCfg != null && varCfg.DocumentoCancelado) varFrx.Linha("NFC-e CANCELADA", 9f, true, "Center");
            if (varInf.ide?.tpAmb == "2") varFrx.Linha("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL", 7f, true, "Center");

            decimal varQtdItens = 0;
            foreach (det varDet in varInf.det ?? Enumerable.Empty<det>())
            {
                prod varProd = varDet.prod;
                if (varProd == null) continue;
                varQtdItens++;
                // Two-line item detail: code and description, then quantity x unit value = total.
                varFrx.Linha(varProd.cProd + " " + varProd.xProd, 6f);
                varFrx.Linha(Numero(varProd.qCom, 3) + " " + varProd.uCom + " x " + Numero(varProd.vUnCom, 2) + " = " + Numero(varProd.vProd, 2), 6f, false, "Right");
            }
            var varTot = varInf.total?.ICMSTot;
            varFrx.Linha("Qtde. total de itens: " + varQtdItens, 7f);
            if (varTot != null)
            {
                varFrx.Linha("Valor total R$ " + Numero(varTot.vProd, 2), 7f);
                if (varTot.vDesc != 0) varFrx.Linha("Desconto R$ " + Numero(varTot.vDesc, 2), 7f);
                varFrx.Linha("Valor a pagar R$ " + Numero(varTot.vNF, 2), 8f, true);
            }
            varFrx.Linha("Consulte pela chave de acesso em " + proc.NFe.infNFeSupl?.urlChave, 6f, false, "Center");
            varFrx.Linha(Chave(proc), 7f, true, "Center");
            varFrx.Linha(varInf.dest == null ? "CONSUMIDOR NÃO IDENTIFICADO" : "CONSUMIDOR " + Documento(varInf.dest.CNPJ, varInf.dest.CPF) + " " + varInf.dest.xNome, 6f, false, "Center");
            varFrx.Linha("NFC-e nº " + varInf.ide?.nNF + " Série " + varInf.ide?.serie + " " + Emissao(varInf.ide), 6f, true, "Center");
            var varProt = proc.protNFe?.infProt;
            if (varProt != null) varFrx.Linha("Protocolo de autorização: " + varProt.nProt + " " + varProt.dhRecbto, 6f, false, "Center");
            // The stub prints the QR code content as a line of text; the library's NFC-e DANFE
            // draws it as a QR code image.
            if (!string.IsNullOrEmpty(proc.NFe.infNFeSupl?.qrCode)) varFrx.Linha("QR Code: " + proc.NFe.infNFeSupl.qrCode, 5f, false, "Center");
            if (!string.IsNullOrWhiteSpace(varInf.infAdic?.infCpl)) varFrx.Linha(varInf.infAdic.infCpl, 6f);
            if (!string.IsNullOrWhiteSpace(textoRodape)) varFrx.Linha(textoRodape, 6f, false, "Center");

            Relatorio = varFrx.CriarRelatorio();
            Relatorio.RegisterData(new[] { proc }, "NFCe", 20);
        }
    }
}
