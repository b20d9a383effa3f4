using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A run of a process (key SubProcId) recorded on DtRecord ("yyyy-MM-dd ..."), with the driver and
    /// truck of a dispatch step.
    /// </summary>
    public class SubProc
    {
        [Key]
        public string SubProcId { get; set; }
        public string ProcID { get; set; }
        public string DtRecord { get; set; }
        public string stepDriver { get; set; }
        public string stepTruck { get; set; }
    }
}
