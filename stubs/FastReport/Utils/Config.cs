// Stand-in for FastReport.Utils.Config: process-wide report settings.
namespace FastReport.Utils
{
    public static class Config
    {
        public static ReportSettings ReportSettings { get; } = new ReportSettings();
        public static PreviewSettings PreviewSettings { get; } = new PreviewSettings();
    }

    public class ReportSettings
    {
        /// <summary>Progress windows: none is ever shown by this build.</summary>
        public bool ShowProgress { get; set; } = true;
    }

    public class PreviewSettings
    {
        public bool ShowInTaskbar { get; set; }
    }
}
