// Stand-in for PdfiumViewer (PdfDocument, IPdfDocument): loads a PDF from a stream, reads its page count
// and the text of each page's content stream (plain or Flate-compressed), and prints that text through
// System.Drawing. No rasterising: a page prints as its text lines.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfiumViewer
{
    public interface IPdfDocument : IDisposable
    {
        int PageCount { get; }

        PrintDocument CreatePrintDocument();
    }

    public class PdfDocument : IPdfDocument
    {
        private readonly List<List<string>> _PageTexts;

        private PdfDocument(List<List<string>> pPageTexts, int pPageCount)
        {
            _PageTexts = pPageTexts;
            PageCount = pPageCount;
        }

        public int PageCount { get; private set; }

        /// <summary>Loads a PDF; throws when the data is not a PDF.</summary>
        public static PdfDocument Load(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            var varMemory = new MemoryStream();
            stream.CopyTo(varMemory);
            byte[] varBytes = varMemory.ToArray();
            string varText = Latin1(varBytes, 0, varBytes.Length);
            if (!varText.StartsWith("%PDF-", StringComparison.Ordinal))
                throw new PdfException("O arquivo não é um PDF.");
            // The page count is taken from "/Type /Page" markers in the raw bytes (the lookahead
            // skips /Pages), so page objects kept inside compressed object streams are not
            // counted; PdfiumViewer reads the exact count from the parsed document.
            int varPages = Regex.Matches(varText, @"/Type\s*/Page(?![s\w])").Count;
            var varTexts = new List<List<string>>();
            foreach (Match varStream in Regex.Matches(varText, @"<<(?<dict>(?:(?!>>\s*stream).)*?)>>\s*stream\r?\n", RegexOptions.Singleline))
            {
                int varStart = varStream.Index + varStream.Length;
                int varEnd = varText.IndexOf("endstream", varStart, StringComparison.Ordinal);
                if (varEnd < 0) break;
                string varDict = varStream.Groups["dict"].Value;
                if (varDict.Contains("/Type /XObject") || varDict.Contains("/Subtype /Image")) continue;
                string varContent = varText.Substring(varStart, varEnd - varStart);
                // Only FlateDecode is decoded; streams with any other filter are scanned as raw
                // bytes.
                if (varDict.Contains("/FlateDecode")) varContent = Inflate(varBytes, varStart, varEnd - varStart);
                if (varContent == null || !varContent.Contains("BT")) continue;
                // Each content stream with text becomes one printed page, in file order, holding
                // only its literal (...) Tj strings; TJ arrays and hex strings are skipped, and
                // streams are not matched to the pages that use them.
                varTexts.Add(Regex.Matches(varContent, @"\((?<s>(?:\\.|[^\\)])*)\)\s*Tj").Cast<Match>().Select(m => Unescape(m.Groups["s"].Value)).ToList());
            }
            return new PdfDocument(varTexts, Math.Max(varPages, varTexts.Count));
        }

        /// <summary>Prints each page as its text lines.</summary>
        public PrintDocument CreatePrintDocument()
        {
            return new TextPrintDocument(this);
        }

        /// <summary>
        /// Empty, since nothing native is held, while PdfiumViewer's Dispose frees the Pdfium
        /// document.
        /// </summary>
        public void Dispose()
        {
        }

        private static string Inflate(byte[] pBytes, int pStart, int pLength)
        {
            try
            {
                // Skip the two-byte zlib header.
                using (var varInput = new MemoryStream(pBytes, pStart + 2, Math.Max(0, pLength - 2)))
                using (var varDeflate = new DeflateStream(varInput, CompressionMode.Decompress))
                using (var varOutput = new MemoryStream())
                {
                    varDeflate.CopyTo(varOutput);
                    byte[] varData = varOutput.ToArray();
                    return Latin1(varData, 0, varData.Length);
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        private static string Unescape(string pText)
        {
            return Regex.Replace(pText, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
        }

        private static string Latin1(byte[] pBytes, int pStart, int pLength)
        {
            var varBuilder = new StringBuilder(pLength);
            for (int i = pStart; i < pStart + pLength; i++) varBuilder.Append((char)pBytes[i]);
            return varBuilder.ToString();
        }

        private class TextPrintDocument : PrintDocument
        {
            private readonly PdfDocument _Document;
            private int _Page;

            public TextPrintDocument(PdfDocument pDocument)
            {
                _Document = pDocument;
            }

            protected override void OnBeginPrint(PrintEventArgs e)
            {
                _Page = 0;
                base.OnBeginPrint(e);
            }

            protected override void OnPrintPage(PrintPageEventArgs e)
            {
                base.OnPrintPage(e);
                // Pages past the collected text streams print blank, whereas PdfiumViewer renders
                // every page.
                if (_Page < _Document._PageTexts.Count)
                {
                    using (var varFont = new Font(FontFamily.GenericSansSerif, 8f))
                    {
                        float varY = e.MarginBounds.Top;
                        foreach (string varLine in _Document._PageTexts[_Page])
                        {
                            e.Graphics.DrawString(varLine, varFont, Brushes.Black, e.MarginBounds.Left, varY);
                            varY += varFont.GetHeight(e.Graphics);
                        }
                    }
                }
                _Page++;
                e.HasMorePages = _Page < _Document.PageCount;
            }
        }
    }

    public class PdfException : Exception
    {
        public PdfException(string message) : base(message)
        {
        }
    }
}
