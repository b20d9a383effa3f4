using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A step done in a process run.
    /// </summary>
    public class SubProcStep
    {
        [Key]
        public string SubProcId { get; set; }
        [Key]
        public string stepID { get; set; }
        public string DtRecord { get; set; }
        public string StatCode { get; set; }
    }
}
