using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A process (key ProcID).
    /// </summary>
    public class Processes
    {
        [Key]
        public string ProcID { get; set; }
        public string ProcName { get; set; }
    }
}
