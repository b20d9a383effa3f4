using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A workflow (key ID) of a work type (e.g. PROC-EFD-ICMS-IPI-1105), its XAML text in Content.
    /// </summary>
    public class WorkFlow
    {
        [Key]
        public string ID { get; set; }
        public string WorkType { get; set; }
        public string WorkDesc { get; set; }
        public string Content { get; set; }
    }
}
