// Stand-in for the document-model library's DAMDFE renderer (namespaces MDFe.Damdfe.Base, MDFe.Damdfe.Fast):
// DamdfeFrMDFe builds a FastReport report of the MDF-e's key fields, emitter, documents by unloading town,
// totals, additional information and protocol as text, and exports it to PDF.
using System;
using System.Linq;
using DFe.Utils;
using FastReport;
using FastReport.Export.Pdf;
using MDFe.Classes.Informacoes;
using MDFe.Classes.Retorno;
using MDFe.Damdfe.Base;

namespace MDFe.Damdfe.Base
{
    public class ConfiguracaoDamdfe
    {
        /// <summary>Text printed at the foot (who made the software).</summary>
        public string Desenvolvedor { get; set; }
    }
}

namespace MDFe.Damdfe.Fast
{
    public class DamdfeFrMDFe
    {
        /// <param name="arquivoRelatorio">Custom FRX template; this build has only the built-in layout.</param>
        public DamdfeFrMDFe(MDFeProcMDFe proc, ConfiguracaoDamdfe config, string arquivoRelatorio)
        {
            var varInf = proc?.MDFe?.InfMDFe;
            if (varInf == null) throw new ArgumentException("Documento sem infMDFe.", nameof(proc));
            // Only text lines are laid out here, so the access-key barcode that the library's
            // DAMDFE prints is not drawn.
            var varFrx = new RelatorioFrx(210f, 297f, 10f, 10f);
            varFrx.Titulo("DAMDFE - Documento Auxiliar do Manifesto Eletrônico de Documentos Fiscais");
            if (varInf.Ide?.TpAmb == "2") varFrx.Linha("SEM VALOR FISCAL - EMITIDO EM AMBIENTE DE HOMOLOGAÇÃO", 8f, true, "Center");
            string varChave = proc.ProtMDFe?.InfProt?.ChMDFe;
            varFrx.Campo("Chave de acesso", RelatorioFrx.FormatarChave(string.IsNullOrEmpty(varChave) ? varInf.Id : varChave));
            varFrx.Campo("Modelo", varInf.Ide?.Mod);
            varFrx.Campo("Série", varInf.Ide?.Serie);
            varFrx.Campo("Número", varInf.Ide?.NMDF);
            varFrx.Campo("Emissão", varInf.Ide?.DhEmi);
            varFrx.Campo("UF de carregamento / descarregamento", (varInf.Ide?.UFIni + " / " + varInf.Ide?.UFFim).Trim(' ', '/'));
            var varProt = proc.ProtMDFe?.InfProt;
            if (varProt != null) varFrx.Campo("Protocolo de autorização", (varProt.NProt + " " + varProt.DhRecbto).Trim());

            varFrx.Secao("EMITENTE");
            varFrx.Campo("Nome / Razão social", varInf.Emit?.XNome);
            varFrx.Campo("CNPJ / CPF", varInf.Emit?.CNPJ ?? varInf.Emit?.CPF);
            varFrx.Campo("Inscrição estadual", varInf.Emit?.IE);

            if (varInf.Tot != null)
            {
                varFrx.Secao("TOTAIS");
                varFrx.Campo("Qtde. CT-e", varInf.Tot.QCTe);
                varFrx.Campo("Qtde. NF-e", varInf.Tot.QNFe);
                varFrx.Campo("Valor da carga", varInf.Tot.VCarga.ToString("N2"));
                varFrx.Campo("Peso bruto (" + (varInf.Tot.CUnid == "02" ? "TON" : "KG") + ")", varInf.Tot.QCarga.ToString("N4"));
            }
            varFrx.Secao("DOCUMENTOS POR MUNICÍPIO DE DESCARREGAMENTO");
            foreach (MDFeInfMunDescarga varMun in varInf.InfDoc?.InfMunDescarga ?? Enumerable.Empty<MDFeInfMunDescarga>())
            {
                varFrx.Linha(varMun.CMunDescarga + " - " + varMun.XMunDescarga, 7f, true);
                foreach (MDFeInfCTe varCTe in varMun.InfCTe ?? Enumerable.Empty<MDFeInfCTe>())
                    varFrx.Campo("CT-e", RelatorioFrx.FormatarChave(varCTe.ChCTe));
                foreach (MDFeInfNFe varNFe in varMun.InfNFe ?? Enumerable.Empty<MDFeInfNFe>())
                    varFrx.Campo("NF-e", RelatorioFrx.FormatarChave(varNFe.ChNFe));
            }
            varFrx.Secao("INFORMAÇÕES ADICIONAIS");
            varFrx.Campo("Informações complementares", varInf.InfAdic?.InfCpl);
            varFrx.Campo("Reservado ao fisco", varInf.InfAdic?.InfAdFisco);
            varFrx.Linha(string.Empty);
            varFrx.Linha(config?.Desenvolvedor ?? string.Empty, 6f);

            Relatorio = varFrx.CriarRelatorio();
            Relatorio.RegisterData(new[] { proc }, "MDFe", 20);
        }

        /// <summary>The FastReport report of the document.</summary>
        public Report Relatorio { get; private set; }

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
    }
}
