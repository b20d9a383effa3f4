using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A fiscal document handled in a process run.
    /// </summary>
    public class SubProcDfe
    {
        [Key]
        public string SubProcId { get; set; }
        [Key]
        public string DocKey { get; set; }
    }
}
