// Stand-in for FastReport's report engine (namespace FastReport): lays out the bands of an FRX template
// on pages, fills [expressions] from the registered data and parameters, repeats data bands per row and
// prints the enabled data sources that no object names as "field: value" lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FastReport.Data;

namespace FastReport
{
    internal enum PreparedItemKind { Text, Line, Box }

    /// <summary>One positioned item of a prepared page (points, origin top-left).</summary>
    internal class PreparedItem
    {
        public PreparedItemKind Kind;
        public float X, Y, Width, Height;
        public string Text;
        public float FontSize = 8f;
        public bool Bold;
        public string HorzAlign = "Left";
    }

    internal class PreparedPage
    {
        public float Width, Height;
        public readonly List<PreparedItem> Items = new List<PreparedItem>();
    }

    internal class PageBuilder
    {
        private static readonly Regex _Expression = new Regex(@"\[([^\[\]]+)\]");
        private readonly Report _Report;
        private readonly HashSet<string> _UsedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, object> _Parameters;
        private float _PageW = 210f * Report.MmToPt, _PageH = 297f * Report.MmToPt;
        private float _Left = 10f * Report.MmToPt, _Top = 10f * Report.MmToPt, _Right = 10f * Report.MmToPt, _Bottom = 10f * Report.MmToPt;
        private float _Y;

        public PageBuilder(Report pReport)
        {
            _Report = pReport;
        }

        public List<PreparedPage> Pages { get; } = new List<PreparedPage>();

        private PreparedPage Current { get { return Pages[Pages.Count - 1]; } }

        public void Build(XDocument pTemplate, List<Base> pObjects, Dictionary<string, object> pParameters)
        {
            _Parameters = pParameters;
            bool varHasPage = false;
            if (pTemplate?.Root != null)
            {
                foreach (XElement varPage in pTemplate.Root.Elements("ReportPage"))
                {
                    _PageW = Report.Attr(varPage, "PaperWidth", 210f) * Report.MmToPt;
                    _PageH = Report.Attr(varPage, "PaperHeight", 297f) * Report.MmToPt;
                    _Left = Report.Attr(varPage, "LeftMargin", 10f) * Report.MmToPt;
                    _Top = Report.Attr(varPage, "TopMargin", 10f) * Report.MmToPt;
                    _Right = Report.Attr(varPage, "RightMargin", 10f) * Report.MmToPt;
                    _Bottom = Report.Attr(varPage, "BottomMargin", 10f) * Report.MmToPt;
                    NewPage();
                    varHasPage = true;
                    if (((string)varPage.Attribute("Border.Lines") ?? "").Contains("All"))
                        Current.Items.Add(new PreparedItem { Kind = PreparedItemKind.Box, X = _Left, Y = _Top, Width = _PageW - _Left - _Right, Height = _PageH - _Top - _Bottom });
                    // FastReport repeats page header and footer bands on every page; here each
                    // band is written once, in the order the template lists it, and a page break
                    // repeats nothing.
                    foreach (XElement varBand in varPage.Elements().Where(e => e.Name.LocalName.EndsWith("Band")))
                        WriteBand(varBand, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), pObjects);
                }
            }
            // Data sources the template does not print are written as plain lines, so the data given
            // always reaches the page.
            foreach (DataSourceBase varSource in _Report.Dictionary.DataSources.Where(d => d.Enabled && !_UsedSources.Contains(d.Name)))
            {
                // Printing the enabled data sources that no band or expression uses has no
                // counterpart in FastReport, whose engine prints only what the template's bands
                // hold.
                if (!varHasPage) { NewPage(); varHasPage = true; }
                WriteLine(varSource.Name, 10f, true);
                int varDepth = Math.Max(1, Math.Min(varSource.MaxNestingLevel, 6));
                foreach (object varRow in varSource.Rows)
                    WriteObject(varRow, "", varDepth, new HashSet<object>());
            }
            if (!varHasPage) NewPage();
        }

        private void NewPage()
        {
            Pages.Add(new PreparedPage { Width = _PageW, Height = _PageH });
            _Y = _Top;
        }

        private void WriteBand(XElement pBand, Dictionary<string, object> pRows, List<Base> pObjects)
        {
            string varSourceName = (string)pBand.Attribute("DataSource");
            if (pBand.Name.LocalName == "DataBand" && !string.IsNullOrEmpty(varSourceName))
            {
                _UsedSources.Add(varSourceName.Split('.')[0]);
                foreach (object varRow in GetRows(varSourceName, pRows))
                {
                    var varRows = new Dictionary<string, object>(pRows, StringComparer.OrdinalIgnoreCase);
                    varRows[varSourceName] = varRow;
                    WriteBandOnce(pBand, varRows, pObjects);
                }
                return;
            }
            WriteBandOnce(pBand, pRows, pObjects);
        }

        private void WriteBandOnce(XElement pBand, Dictionary<string, object> pRows, List<Base> pObjects)
        {
            float varHeight = Report.Attr(pBand, "Height") * Report.PxToPt;
            if (_Y + varHeight > _PageH - _Bottom && _Y > _Top) NewPage();
            float varBandTop = _Y, varBottom = _Y + varHeight;
            foreach (XElement varElement in pBand.Elements())
            {
                Base varObject = pObjects.FirstOrDefault(o => o.Element == varElement);
                if (!(varObject is ReportComponentBase varComp)) continue;
                float varX = _Left + varComp.Left * Report.PxToPt, varY = varBandTop + varComp.Top * Report.PxToPt;
                float varW = varComp.Width * Report.PxToPt, varH = varComp.Height * Report.PxToPt;
                if (varObject is LineObject)
                {
                    Current.Items.Add(new PreparedItem { Kind = PreparedItemKind.Line, X = varX, Y = varY, Width = varW, Height = varH });
                    continue;
                }
                if (((string)varElement.Attribute("Border.Lines") ?? "").Contains("All") || varObject is PictureObject)
                    Current.Items.Add(new PreparedItem { Kind = PreparedItemKind.Box, X = varX, Y = varY, Width = varW, Height = varH });
                string varText = varObject is TextObject varTextObj ? varTextObj.Text : varObject is BarcodeObject varBar ? varBar.Text : null;
                if (string.IsNullOrEmpty(varText)) continue;
                if ((string)varElement.Attribute("AllowExpressions") != "false")
                    varText = Evaluate(varText, pRows);
                float varSize; bool varBold;
                ParseFont((string)varElement.Attribute("Font"), out varSize, out varBold);
                // A barcode prints only its text, at 5 pt or less, where FastReport draws the
                // bars.
                if (varObject is BarcodeObject) varSize = Math.Min(varSize, 5f);
                float varLineY = varY;
                foreach (string varLine in Wrap(varText, varW, varSize))
                {
                    Current.Items.Add(new PreparedItem { Kind = PreparedItemKind.Text, X = varX + 1f, Y = varLineY + 1f, Width = varW, Text = varLine, FontSize = varSize, Bold = varBold, HorzAlign = (string)varElement.Attribute("HorzAlign") ?? "Left" });
                    varLineY += varSize * 1.2f;
                }
                varBottom = Math.Max(varBottom, varLineY);
            }
            _Y = varBottom;
        }

        private IEnumerable<object> GetRows(string pSourceName, Dictionary<string, object> pRows)
        {
            string[] varPath = pSourceName.Split('.');
            DataSourceBase varSource = _Report.Dictionary.FindDataSource(varPath[0]);
            if (varSource == null) return Enumerable.Empty<object>();
            if (varPath.Length == 1) return varSource.Rows;
            object varRow;
            if (!pRows.TryGetValue(varPath[0], out varRow)) varRow = varSource.Rows.FirstOrDefault();
            object varValue = GetPath(varRow, varPath.Skip(1));
            return varValue is IEnumerable varList && !(varValue is string) ? varList.Cast<object>() : new[] { varValue };
        }

        /// <summary>
        /// Only a parameter name or a Source.Member path inside brackets is resolved, and any other
        /// text there becomes empty; FastReport compiles bracketed expressions as C# code, so
        /// operators, functions and totals work there.
        /// </summary>
        private string Evaluate(string pText, Dictionary<string, object> pRows)
        {
            return _Expression.Replace(pText, m =>
            {
                string varName = m.Groups[1].Value.Trim();
                object varValue;
                if (_Parameters.TryGetValue(varName, out varValue)) return Format(varValue);
                string[] varPath = varName.Split('.');
                DataSourceBase varSource = _Report.Dictionary.FindDataSource(varPath[0]);
                if (varSource == null) return string.Empty;
                _UsedSources.Add(varSource.Name);
                // The current row of the innermost data band whose source the expression starts with.
                string varKey = pRows.Keys.Where(k => varName.StartsWith(k + ".", StringComparison.OrdinalIgnoreCase)).OrderByDescending(k => k.Length).FirstOrDefault();
                if (varKey != null)
                    return Format(GetPath(pRows[varKey], varName.Substring(varKey.Length + 1).Split('.')));
                return Format(GetPath(varSource.Rows.FirstOrDefault(), varPath.Skip(1)));
            });
        }

        private static object GetPath(object pObject, IEnumerable<string> pPath)
        {
            object varValue = pObject;
            foreach (string varMember in pPath)
            {
                if (varValue == null) return null;
                PropertyInfo varProp = varValue.GetType().GetProperty(varMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (varProp != null && varProp.GetIndexParameters().Length == 0) { varValue = varProp.GetValue(varValue); continue; }
                FieldInfo varField = varValue.GetType().GetField(varMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (varField == null) return null;
                varValue = varField.GetValue(varValue);
            }
            return varValue;
        }

        private static bool IsSimple(Type pType)
        {
            Type varType = Nullable.GetUnderlyingType(pType) ?? pType;
            return varType.IsPrimitive || varType.IsEnum || varType == typeof(string) || varType == typeof(decimal)
                || varType == typeof(DateTime) || varType == typeof(DateTimeOffset) || varType == typeof(Guid) || varType == typeof(TimeSpan);
        }

        private static string Format(object pValue)
        {
            if (pValue == null) return string.Empty;
            // Every value is formatted the same way, with dates fixed to day/month/year; the text
            // object's Format setting, which FastReport applies, is not read.
            if (pValue is DateTime varDate) return varDate.TimeOfDay == TimeSpan.Zero ? varDate.ToString("dd/MM/yyyy") : varDate.ToString("dd/MM/yyyy HH:mm:ss");
            if (pValue is DateTimeOffset varOffset) return varOffset.ToString("dd/MM/yyyy HH:mm:ss");
            if (pValue is IFormattable varFormattable) return varFormattable.ToString(null, CultureInfo.CurrentCulture);
            return pValue.ToString();
        }

        /// <summary>Writes the public properties of an object as "path: value" lines, depth-limited.</summary>
        private void WriteObject(object pObject, string pPrefix, int pDepth, HashSet<object> pSeen)
        {
            if (pObject == null || pDepth <= 0 || !pSeen.Add(pObject)) return;
            if (IsSimple(pObject.GetType()))
            {
                WriteLine(pPrefix.TrimEnd('.') + ": " + Format(pObject), 8f, false);
                return;
            }
            foreach (PropertyInfo varProp in pObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (varProp.GetIndexParameters().Length > 0) continue;
                var varBrowsable = varProp.GetCustomAttribute<BrowsableAttribute>();
                if (varBrowsable != null && !varBrowsable.Browsable) continue;
                object varValue;
                try { varValue = varProp.GetValue(pObject); } catch { continue; }
                if (varValue == null) continue;
                string varPath = pPrefix + varProp.Name;
                if (IsSimple(varProp.PropertyType) || IsSimple(varValue.GetType()))
                {
                    string varText = Format(varValue);
                    if (varText.Length > 0) WriteLine(varPath + ": " + varText, 8f, false);
                }
                else if (varValue is IEnumerable varList)
                {
                    int varIndex = 0;
                    foreach (object varItem in varList)
                        WriteObject(varItem, varPath + "[" + (++varIndex) + "].", pDepth - 1, pSeen);
                }
                else
                    WriteObject(varValue, varPath + ".", pDepth - 1, pSeen);
            }
        }

        private void WriteLine(string pText, float pSize, bool pBold)
        {
            foreach (string varLine in Wrap(pText, _PageW - _Left - _Right, pSize))
            {
                if (_Y + pSize * 1.3f > _PageH - _Bottom) NewPage();
                Current.Items.Add(new PreparedItem { Kind = PreparedItemKind.Text, X = _Left, Y = _Y, Width = _PageW - _Left - _Right, Text = varLine, FontSize = pSize, Bold = pBold });
                _Y += pSize * 1.3f;
            }
        }

        private static void ParseFont(string pFont, out float pSize, out bool pBold)
        {
            // FRX font text: "Arial, 8pt, style=Bold".
            pSize = 8f;
            pBold = false;
            if (string.IsNullOrEmpty(pFont)) return;
            Match varMatch = Regex.Match(pFont, @"([0-9]+(?:\.[0-9]+)?)pt");
            if (varMatch.Success) pSize = float.Parse(varMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            pBold = pFont.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Breaks text into lines that fit the width (average Helvetica glyph: half the size).</summary>
        internal static IEnumerable<string> Wrap(string pText, float pWidth, float pSize)
        {
            // Text is wrapped by character count here, while FastReport measures the real font.
            int varMax = Math.Max(8, (int)(pWidth / (pSize * 0.5f)));
            foreach (string varParagraph in pText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var varLine = new StringBuilder();
                foreach (string varWord in varParagraph.Split(' '))
                {
                    string varRest = varWord;
                    while (varRest.Length > varMax)
                    {
                        if (varLine.Length > 0) { yield return varLine.ToString(); varLine.Clear(); }
                        yield return varRest.Substring(0, varMax);
                        varRest = varRest.Substring(varMax);
                    }
                    if (varLine.Length > 0 && varLine.Length + 1 + varRest.Length > varMax) { yield return varLine.ToString(); varLine.Clear(); }
                    if (varLine.Length > 0) varLine.Append(' ');
                    varLine.Append(varRest);
                }
                yield return varLine.ToString();
            }
        }
    }
}
