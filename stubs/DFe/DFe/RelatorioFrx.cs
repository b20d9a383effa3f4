// Part of the stand-in for the document-model library's DANFE/DACTE/DAMDFE renderers: builds, in code,
// the FastReport template (FRX) of an auxiliary document as a column of text lines (titles, sections,
// "label: value" fields, item lines), which the FastReport stand-in lays out on pages and exports.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;
using FastReport;

namespace DFe.Utils
{
    internal class RelatorioFrx
    {
        private const float PxPorMm = 96f / 25.4f;
        private readonly XElement _Pagina;
        private readonly float _LarguraPx;
        private int _Contador;

        public RelatorioFrx(float pLarguraMm, float pAlturaMm, float pMargemEsquerdaMm, float pMargemDireitaMm)
        {
            _Pagina = new XElement("ReportPage",
                new XAttribute("Name", "Page1"),
                new XAttribute("PaperWidth", F(pLarguraMm)), new XAttribute("PaperHeight", F(pAlturaMm)),
                new XAttribute("LeftMargin", F(pMargemEsquerdaMm)), new XAttribute("RightMargin", F(pMargemDireitaMm)),
                new XAttribute("TopMargin", "5"), new XAttribute("BottomMargin", "5"));
            _LarguraPx = (pLarguraMm - pMargemEsquerdaMm - pMargemDireitaMm) * PxPorMm;
        }

        public void Titulo(string pTexto)
        {
            Linha(pTexto, 11f, true, "Center");
        }

        public void Secao(string pTexto)
        {
            Linha(string.Empty, 3f, false, "Left");
            Linha(pTexto, 8f, true, "Left");
        }

        /// <summary>"label: value" line; skipped when the value is empty.</summary>
        public void Campo(string pRotulo, object pValor)
        {
            string varValor = Convert.ToString(pValor, CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(varValor)) return;
            Linha(pRotulo + ": " + varValor, 7f, false, "Left");
        }

        public void Linha(string pTexto, float pFonte = 7f, bool pNegrito = false, string pAlinhamento = "Left")
        {
            string varTexto = pTexto ?? string.Empty;
            int varLinhas = 0;
            foreach (string varParte in varTexto.Replace("\r\n", "\n").Split('\n'))
                varLinhas += 1 + (int)(varParte.Length * pFonte * 0.5f / Math.Max(1f, _LarguraPx * 0.75f));
            float varAltura = varLinhas * pFonte * 1.2f / 0.75f + 2f;
            _Contador++;
            _Pagina.Add(new XElement("ChildBand",
                new XAttribute("Name", "Linha" + _Contador), new XAttribute("Width", F(_LarguraPx)), new XAttribute("Height", F(varAltura)),
                new XElement("TextObject",
                    new XAttribute("Name", "Texto" + _Contador),
                    new XAttribute("Left", "0"), new XAttribute("Top", "0"),
                    new XAttribute("Width", F(_LarguraPx)), new XAttribute("Height", F(varAltura)),
                    new XAttribute("Text", varTexto), new XAttribute("HorzAlign", pAlinhamento),
                    new XAttribute("WordWrap", "true"), new XAttribute("AllowExpressions", "false"),
                    new XAttribute("Font", "Arial, " + F(pFonte) + "pt" + (pNegrito ? ", style=Bold" : "")))));
        }

        /// <summary>Loads the template built so far into a new report.</summary>
        public Report CriarRelatorio()
        {
            var varRelatorio = new Report();
            byte[] varFrx = Encoding.UTF8.GetBytes(new XDocument(new XElement("Report", new XAttribute("ScriptLanguage", "CSharp"), _Pagina)).ToString());
            using (var varStream = new MemoryStream(varFrx))
                varRelatorio.Load(varStream);
            return varRelatorio;
        }

        /// <summary>Access key in groups of four digits.</summary>
        public static string FormatarChave(string pChave)
        {
            if (string.IsNullOrEmpty(pChave)) return pChave;
            string varChave = pChave.Trim();
            foreach (string varPrefixo in new[] { "NFe", "CTe", "MDFe" })
                if (varChave.StartsWith(varPrefixo, StringComparison.Ordinal)) varChave = varChave.Substring(varPrefixo.Length);
            var varSaida = new StringBuilder();
            for (int i = 0; i < varChave.Length; i += 4)
                varSaida.Append(i > 0 ? " " : "").Append(varChave.Substring(i, Math.Min(4, varChave.Length - i)));
            return varSaida.ToString();
        }

        public static string Endereco(string pLgr, string pNro, string pCpl, string pBairro, string pMun, string pUF, string pCEP)
        {
            var varPartes = new StringBuilder();
            Action<string, string> varAdd = (s, sep) => { if (!string.IsNullOrWhiteSpace(s)) varPartes.Append(varPartes.Length > 0 ? sep : "").Append(s.Trim()); };
            varAdd(pLgr, "");
            varAdd(pNro, ", ");
            varAdd(pCpl, " - ");
            varAdd(pBairro, " - ");
            varAdd(pMun, " - ");
            varAdd(pUF, "/");
            varAdd(string.IsNullOrWhiteSpace(pCEP) ? null : "CEP " + pCEP, " - ");
            return varPartes.ToString();
        }

        private static string F(float pValor)
        {
            return pValor.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
