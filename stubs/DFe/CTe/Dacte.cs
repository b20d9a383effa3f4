// Stand-in for the document-model library's DACTE renderer (namespaces CTe.Dacte.Base, CTe.Dacte.Fast):
// DacteFrCte builds a FastReport report of the CT-e's key fields, parties, values, cargo, documents carried
// and protocol as text, and exports it to PDF.
using System;
using System.Linq;
using CTe.Classes;
using CTe.Dacte.Base;
using DFe.Utils;
using FastReport;
using FastReport.Export.Pdf;

namespace CTe.Dacte.Base
{
    public class ConfiguracaoDacte
    {
        /// <summary>Text printed at the foot (who made the software).</summary>
        public string Desenvolvedor { get; set; }
    }
}

namespace CTe.Dacte.Fast
{
    public class DacteFrCte
    {
        public DacteFrCte(cteProc proc, ConfiguracaoDacte config)
        {
            var varInf = proc?.CTe?.infCte;
            if (varInf == null) throw new ArgumentException("Documento sem infCte.", nameof(proc));
            var varFrx = new RelatorioFrx(210f, 297f, 10f, 10f);
            varFrx.Titulo("DACTE - Documento Auxiliar do Conhecimento de Transporte Eletrônico");
            if (varInf.ide?.tpAmb == "2") varFrx.Linha("SEM VALOR FISCAL - EMITIDO EM AMBIENTE DE HOMOLOGAÇÃO", 8f, true, "Center");
            string varChave = proc.protCTe?.infProt?.chCTe;
            varFrx.Campo("Chave de acesso", RelatorioFrx.FormatarChave(string.IsNullOrEmpty(varChave) ? varInf.Id : varChave));
            varFrx.Campo("Modelo", varInf.ide?.mod);
            varFrx.Campo("Série", varInf.ide?.serie);
            varFrx.Campo("Número", varInf.ide?.nCT);
            varFrx.Campo("Emissão", varInf.ide?.dhEmi);
            varFrx.Campo("CFOP - Natureza da prestação", (varInf.ide?.CFOP + " - " + varInf.ide?.natOp).Trim(' ', '-'));
            varFrx.Campo("Início da prestação", (varInf.ide?.xMunIni + "/" + varInf.ide?.UFIni).Trim('/'));
            varFrx.Campo("Término da prestação", (varInf.ide?.xMunFim + "/" + varInf.ide?.UFFim).Trim('/'));
            var varProt = proc.protCTe?.infProt;
            if (varProt != null) varFrx.Campo("Protocolo de autorização", (varProt.nProt + " " + varProt.dhRecbto).Trim());

            varFrx.Secao("EMITENTE");
            varFrx.Campo("Nome / Razão social", varInf.emit?.xNome);
            varFrx.Campo("CNPJ", varInf.emit?.CNPJ);
            varFrx.Campo("Inscrição estadual", varInf.emit?.IE);
            var varEnd = varInf.emit?.enderEmit;
            if (varEnd != null)
            {
                varFrx.Campo("Endereço", RelatorioFrx.Endereco(varEnd.xLgr, varEnd.nro, varEnd.xCpl, varEnd.xBairro, varEnd.xMun, varEnd.UF, varEnd.CEP?.ToString("00000000")));
                varFrx.Campo("Fone", varEnd.fone);
            }

            Parte(varFrx, "REMETENTE", varInf.rem?.xNome, varInf.rem?.CNPJ ?? varInf.rem?.CPF, varInf.rem?.IE,
                varInf.rem?.enderReme == null ? null : RelatorioFrx.Endereco(varInf.rem.enderReme.xLgr, varInf.rem.enderReme.nro, varInf.rem.enderReme.xCpl, varInf.rem.enderReme.xBairro, varInf.rem.enderReme.xMun, varInf.rem.enderReme.UF, varInf.rem.enderReme.CEP?.ToString("00000000")));
            Parte(varFrx, "DESTINATÁRIO", varInf.dest?.xNome, varInf.dest?.CNPJ ?? varInf.dest?.CPF, varInf.dest?.IE,
                varInf.dest?.enderDest == null ? null : RelatorioFrx.Endereco(varInf.dest.enderDest.xLgr, varInf.dest.enderDest.nro, varInf.dest.enderDest.xCpl, varInf.dest.enderDest.xBairro, varInf.dest.enderDest.xMun, varInf.dest.enderDest.UF, varInf.dest.enderDest.CEP?.ToString("00000000")));
            Parte(varFrx, "EXPEDIDOR", varInf.exped?.xNome, varInf.exped?.CNPJ ?? varInf.exped?.CPF, null, null);
            Parte(varFrx, "RECEBEDOR", varInf.receb?.xNome, varInf.receb?.CNPJ ?? varInf.receb?.CPF, null, null);
            var varToma = varInf.ide?.toma4;
            if (varToma != null)
                Parte(varFrx, "TOMADOR DO SERVIÇO", varToma.xNome, varToma.CNPJ ?? varToma.CPF, varToma.IE,
                    varToma.enderToma == null ? null : RelatorioFrx.Endereco(varToma.enderToma.xLgr, varToma.enderToma.nro, varToma.enderToma.xCpl, varToma.enderToma.xBairro, varToma.enderToma.xMun, varToma.enderToma.UF, varToma.enderToma.CEP?.ToString("00000000")));

            if (varInf.vPrest != null)
            {
                varFrx.Secao("VALORES DA PRESTAÇÃO DO SERVIÇO");
                varFrx.Campo("Valor total do serviço", varInf.vPrest.vTPrest.ToString("N2"));
                varFrx.Campo("Valor a receber", varInf.vPrest.vRec.ToString("N2"));
            }
            var varNorm = varInf.infCTeNorm;
            if (varNorm != null)
            {
                varFrx.Secao("INFORMAÇÕES DA CARGA E DOCUMENTOS ORIGINÁRIOS");
                varFrx.Campo("Produto predominante", varNorm.infCarga?.proPred);
                if (varNorm.infCarga != null) varFrx.Campo("Valor da carga", varNorm.infCarga.vCarga.ToString("N2"));
                foreach (var varNFe in varNorm.infDoc?.infNFe ?? Enumerable.Empty<Classes.Informacoes.infNFeCTe>())
                    varFrx.Campo("NF-e", RelatorioFrx.FormatarChave(varNFe.chave));
            }
            varFrx.Linha(string.Empty);
            varFrx.Linha(config?.Desenvolvedor ?? string.Empty, 6f);

            Relatorio = varFrx.CriarRelatorio();
            Relatorio.RegisterData(new[] { proc }, "cteProc", 20);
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

        private static void Parte(RelatorioFrx pFrx, string pTitulo, string pNome, string pDoc, string pIE, string pEndereco)
        {
            if (string.IsNullOrEmpty(pNome) && string.IsNullOrEmpty(pDoc)) return;
            pFrx.Secao(pTitulo);
            pFrx.Campo("Nome / Razão social", pNome);
            pFrx.Campo("CNPJ / CPF", pDoc);
            pFrx.Campo("Inscrição estadual", pIE);
            pFrx.Campo("Endereço", pEndereco);
        }
    }
}
