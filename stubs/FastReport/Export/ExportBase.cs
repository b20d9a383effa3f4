// Stand-in for FastReport.Export.ExportBase: base of the export filters.
using System.IO;

namespace FastReport.Export
{
    public abstract class ExportBase
    {
        public bool ShowProgress { get; set; } = true;

        /// <summary>Writes the prepared pages of the report to the stream.</summary>
        public abstract void Export(Report report, Stream stream);
    }
}
