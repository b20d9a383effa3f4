using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A step of a process (key stepID, ProcID).
    /// </summary>
    public class ProcStep
    {
        [Key]
        public string stepID { get; set; }
        [Key]
        public string ProcID { get; set; }
        public string stepName { get; set; }
    }
}
