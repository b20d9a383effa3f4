// Stand-in for FastReport.Export.Pdf.PDFExport: writes the prepared pages of a report as a PDF
// (text in the standard Helvetica fonts, lines and boxes; no embedded fonts or images).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FastReport.Export.Pdf
{
    public class PDFExport : ExportBase
    {
        public override void Export(Report report, Stream stream)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (report.PreparedPages == null) report.Prepare();
            // Only the standard Helvetica and Helvetica-Bold fonts are referenced, and nothing is
            // embedded; FastReport's own PDF export embeds the fonts the report uses by default.
            PdfFileWriter.Write(report.PreparedPages, stream);
        }
    }

    /// <summary>Minimal PDF 1.4 file: catalog, page tree, two standard fonts and one content stream a page.</summary>
    internal static class PdfFileWriter
    {
        public static void Write(List<PreparedPage> pPages, Stream pStream)
        {
            var varBody = new MemoryStream();
            var varOffsets = new List<long>();
            int varPageCount = Math.Max(1, pPages.Count);
            // Objects: 1 catalog, 2 page tree, 3 Helvetica, 4 Helvetica-Bold, then page and content per page.
            Action<string> varBegin = s => { varOffsets.Add(varBody.Position); WriteAscii(varBody, s); };
            WriteAscii(varBody, "%PDF-1.4\n%\xE2\xE3\xCF\xD3\n");
            varBegin("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            var varKids = new StringBuilder();
            for (int i = 0; i < varPageCount; i++) varKids.Append(5 + 2 * i).Append(" 0 R ");
            varBegin("2 0 obj\n<< /Type /Pages /Kids [" + varKids + "] /Count " + varPageCount + " >>\nendobj\n");
            varBegin("3 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");
            varBegin("4 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>\nendobj\n");
            for (int i = 0; i < varPageCount; i++)
            {
                PreparedPage varPage = i < pPages.Count ? pPages[i] : new PreparedPage { Width = 595.28f, Height = 841.89f };
                byte[] varContent = BuildContent(varPage);
                varBegin(string.Format(CultureInfo.InvariantCulture,
                    "{0} 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {2} {3}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {1} 0 R >>\nendobj\n",
                    5 + 2 * i, 6 + 2 * i, N(varPage.Width), N(varPage.Height)));
                varBegin((6 + 2 * i) + " 0 obj\n<< /Length " + varContent.Length + " >>\nstream\n");
                varBody.Write(varContent, 0, varContent.Length);
                WriteAscii(varBody, "\nendstream\nendobj\n");
            }
            long varXref = varBody.Position;
            var varTrailer = new StringBuilder();
            varTrailer.Append("xref\n0 ").Append(varOffsets.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (long varOffset in varOffsets) varTrailer.Append(varOffset.ToString("D10")).Append(" 00000 n \n");
            varTrailer.Append("trailer\n<< /Size ").Append(varOffsets.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(varXref).Append("\n%%EOF\n");
            WriteAscii(varBody, varTrailer.ToString());
            varBody.Position = 0;
            varBody.CopyTo(pStream);
        }

        private static byte[] BuildContent(PreparedPage pPage)
        {
            var varOut = new MemoryStream();
            WriteAscii(varOut, "0.5 w\n");
            foreach (PreparedItem varItem in pPage.Items)
            {
                float varY = pPage.Height - varItem.Y;
                switch (varItem.Kind)
                {
                    case PreparedItemKind.Line:
                        WriteAscii(varOut, string.Format(CultureInfo.InvariantCulture, "{0} {1} m {2} {3} l S\n", N(varItem.X), N(varY), N(varItem.X + varItem.Width), N(varY - varItem.Height)));
                        break;
                    case PreparedItemKind.Box:
                        WriteAscii(varOut, string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} re S\n", N(varItem.X), N(varY - varItem.Height), N(varItem.Width), N(varItem.Height)));
                        break;
                    default:
                        if (string.IsNullOrEmpty(varItem.Text)) break;
                        float varX = varItem.X;
                        // Alignment uses an estimated width of half the font size per character,
                        // not the real glyph widths FastReport measures.
                        float varTextW = varItem.Text.Length * varItem.FontSize * 0.5f;
                        if (varItem.HorzAlign == "Center") varX += Math.Max(0f, (varItem.Width - varTextW) / 2f);
                        else if (varItem.HorzAlign == "Right") varX += Math.Max(0f, varItem.Width - varTextW - 2f);
                        WriteAscii(varOut, string.Format(CultureInfo.InvariantCulture, "BT /{0} {1} Tf {2} {3} Td (", varItem.Bold ? "F2" : "F1", N(varItem.FontSize), N(varX), N(varY - varItem.FontSize)));
                        byte[] varText = EncodeText(varItem.Text);
                        varOut.Write(varText, 0, varText.Length);
                        WriteAscii(varOut, ") Tj ET\n");
                        break;
                }
            }
            return varOut.ToArray();
        }

        /// <summary>WinAnsi bytes of a string literal, with ( ) \ escaped.</summary>
        private static byte[] EncodeText(string pText)
        {
            var varBytes = new List<byte>();
            foreach (char varChar in pText)
            {
                char varC = varChar;
                if (varC == '\u2013' || varC == '\u2014') varC = '-';
                else if (varC == '\u201C' || varC == '\u201D') varC = '"';
                else if (varC == '\u2018' || varC == '\u2019') varC = '\'';
                else if (varC == '\t') varC = ' ';
                if (varC < 32) continue;
                // In this stub, characters above 255 become '?' and control characters are
                // dropped; FastReport's export, with embedded fonts, can print Unicode text.
                if (varC > 255) varC = '?';
                if (varC == '(' || varC == ')' || varC == '\\') varBytes.Add((byte)'\\');
                varBytes.Add((byte)varC);
            }
            return varBytes.ToArray();
        }

        private static string N(float pValue)
        {
            return pValue.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static void WriteAscii(Stream pStream, string pText)
        {
            // Latin-1: every char below 256 is one byte.
            byte[] varBytes = new byte[pText.Length];
            for (int i = 0; i < pText.Length; i++) varBytes[i] = (byte)pText[i];
            pStream.Write(varBytes, 0, varBytes.Length);
        }
    }
}
