// Stand-in for FastReport's Report class (namespace FastReport): loads an FRX template (the report XML),
// takes registered data and parameters, prepares pages of positioned text and lines, and exports them
// through an export filter (PDFExport writes a real PDF). Only the members the service calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using FastReport.Data;
using FastReport.Export;

namespace FastReport
{
    /// <summary>
    /// Report: template (FRX), data sources, parameters and the prepared pages.
    /// </summary>
    public class Report : Base, IDisposable
    {
        internal const float PxToPt = 0.75f;     // FRX units are pixels at 96 dpi
        internal const float MmToPt = 72f / 25.4f;

        private XDocument _Template;
        private readonly List<Base> _Objects = new List<Base>();
        private readonly Dictionary<string, object> _Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private bool _Disposed;

        public Report()
        {
            Name = "Report";
            Dictionary = new Dictionary();
            PrintSettings = new PrintSettings();
        }

        /// <summary>Registered data sources.</summary>
        public Dictionary Dictionary { get; private set; }

        /// <summary>Printer settings used by Print.</summary>
        public PrintSettings PrintSettings { get; private set; }

        internal List<PreparedPage> PreparedPages { get; private set; }

        /// <summary>Loads the template from an FRX stream.</summary>
        public void Load(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            LoadTemplate(XDocument.Load(stream));
        }

        /// <summary>Loads the template from an FRX file.</summary>
        public void Load(string fileName)
        {
            LoadTemplate(XDocument.Load(fileName));
        }

        /// <summary>Saves the template (with the registered data source names) to an FRX file.</summary>
        public void Save(string fileName)
        {
            XDocument varDoc = _Template != null ? new XDocument(_Template) : new XDocument(new XElement("Report"));
            XElement varDict = varDoc.Root.Element("Dictionary");
            if (varDict == null)
            {
                varDict = new XElement("Dictionary");
                varDoc.Root.AddFirst(varDict);
            }
            foreach (DataSourceBase varSource in Dictionary.DataSources)
            {
                if (!varDict.Elements("BusinessObjectDataSource").Any(e => (string)e.Attribute("Name") == varSource.Name))
                    varDict.Add(new XElement("BusinessObjectDataSource", new XAttribute("Name", varSource.Name), new XAttribute("Enabled", varSource.Enabled)));
            }
            varDoc.Save(fileName);
        }

        /// <summary>The report designer is a desktop tool that this build does not have.</summary>
        public bool Design()
        {
            throw new NotSupportedException("O designer de relatórios não está disponível.");
        }

        /// <summary>Registers a list of business objects as a data source.</summary>
        public void RegisterData(IEnumerable data, string name, int maxNestingLevel)
        {
            Dictionary.RegisterBusinessObject(data, name, maxNestingLevel, false);
        }

        /// <summary>Data source by name, or null.</summary>
        public DataSourceBase GetDataSource(string alias)
        {
            return Dictionary.FindDataSource(alias);
        }

        public void SetParameterValue(string complexName, object value)
        {
            _Parameters[complexName] = value;
        }

        /// <summary>Template object by name, or null.</summary>
        public Base FindObject(string name)
        {
            return _Objects.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.Ordinal));
        }

        /// <summary>Objects of the template, in document order (for code that builds a report).</summary>
        internal List<Base> AllObjects { get { return _Objects; } }

        /// <summary>
        /// Builds the pages: the template objects with their [expressions] filled from the data sources
        /// and parameters, data bands repeated per row, then every enabled data source that no object
        /// names, printed as "field: value" lines.
        /// </summary>
        public bool Prepare()
        {
            CheckDisposed();
            var varBuilder = new PageBuilder(this);
            varBuilder.Build(_Template, _Objects, _Parameters);
            PreparedPages = varBuilder.Pages;
            return PreparedPages.Count > 0;
        }

        /// <summary>Exports the prepared report to a file (prepares it first if needed).</summary>
        public void Export(ExportBase export, string fileName)
        {
            using (FileStream varStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                Export(export, varStream);
        }

        /// <summary>Exports the prepared report to a stream (prepares it first if needed).</summary>
        public void Export(ExportBase export, Stream stream)
        {
            CheckDisposed();
            if (PreparedPages == null) Prepare();
            export.Export(this, stream);
        }

        /// <summary>Asks for a printer; false (and null settings) when the user cancels.</summary>
        public bool ShowPrintDialog(out PrinterSettings settings)
        {
            settings = null;
            using (var varDialog = new System.Windows.Forms.PrintDialog())
            {
                if (varDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return false;
                settings = varDialog.PrinterSettings;
                return true;
            }
        }

        /// <summary>Prints the prepared pages as text on the printer named in PrintSettings.</summary>
        public void Print()
        {
            CheckDisposed();
            if (PreparedPages == null) Prepare();
            using (PrintDocument varDoc = new PreparedPrintDocument(PreparedPages))
            {
                if (!string.IsNullOrEmpty(PrintSettings.Printer)) varDoc.PrinterSettings.PrinterName = PrintSettings.Printer;
                varDoc.PrinterSettings.Copies = PrintSettings.Copies;
                varDoc.PrinterSettings.Duplex = PrintSettings.Duplex;
                varDoc.PrintController = new StandardPrintController();
                varDoc.Print();
            }
        }

        /// <summary>Drops template, data and prepared pages.</summary>
        public void Clear()
        {
            _Template = null;
            _Objects.Clear();
            _Parameters.Clear();
            Dictionary = new Dictionary();
            PreparedPages = null;
        }

        public void Dispose()
        {
            if (_Disposed) return;
            foreach (PictureObject varPic in _Objects.OfType<PictureObject>())
                varPic.Image?.Dispose();
            Clear();
            _Disposed = true;
        }

        private void CheckDisposed()
        {
            if (_Disposed) throw new ObjectDisposedException(nameof(Report));
        }

        private void LoadTemplate(XDocument pTemplate)
        {
            CheckDisposed();
            if (pTemplate.Root == null || pTemplate.Root.Name.LocalName != "Report")
                throw new FormatException("O arquivo não é um modelo de relatório (raiz Report).");
            _Template = pTemplate;
            _Objects.Clear();
            PreparedPages = null;
            foreach (XElement varElement in pTemplate.Root.Descendants())
            {
                Base varObject = Base.FromFrx(varElement);
                if (varObject == null) continue;
                varObject.OwnerReport = this;
                _Objects.Add(varObject);
            }
        }

        internal static float Attr(XElement pElement, string pName, float pDefault = 0f)
        {
            string varValue = (string)pElement.Attribute(pName);
            float varResult;
            return float.TryParse(varValue, NumberStyles.Float, CultureInfo.InvariantCulture, out varResult) ? varResult : pDefault;
        }
    }

    /// <summary>Printer options of a report.</summary>
    public class PrintSettings
    {
        public string Printer { get; set; } = string.Empty;
        public short Copies { get; set; } = 1;
        public Duplex Duplex { get; set; } = Duplex.Default;
        public bool ShowDialog { get; set; } = true;
    }

    /// <summary>Prints prepared pages (text and lines) through System.Drawing.</summary>
    internal class PreparedPrintDocument : PrintDocument
    {
        private readonly List<PreparedPage> _Pages;
        private int _Index;

        public PreparedPrintDocument(List<PreparedPage> pPages)
        {
            _Pages = pPages;
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            _Index = 0;
            base.OnBeginPrint(e);
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            if (_Pages.Count > 0)
            {
                PreparedPage varPage = _Pages[_Index];
                // Points to hundredths of an inch (the default page unit).
                const float varK = 100f / 72f;
                foreach (PreparedItem varItem in varPage.Items)
                {
                    if (varItem.Kind == PreparedItemKind.Line)
                        e.Graphics.DrawLine(System.Drawing.Pens.Black, varItem.X * varK, varItem.Y * varK, (varItem.X + varItem.Width) * varK, (varItem.Y + varItem.Height) * varK);
                    else if (varItem.Kind == PreparedItemKind.Text)
                        using (var varFont = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, varItem.FontSize, varItem.Bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular))
                            e.Graphics.DrawString(varItem.Text, varFont, System.Drawing.Brushes.Black, varItem.X * varK, varItem.Y * varK);
                }
            }
            _Index++;
            e.HasMorePages = _Index < _Pages.Count;
        }
    }
}
