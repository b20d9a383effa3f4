using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A named value (key ParScope, ParKey): ParScope is empty for the values shared by every
    /// installation on the database and the machine name for the values of one installation.
    /// </summary>
    public class Parameter
    {
        [Key]
        public string ParScope { get; set; }
        [Key]
        public string ParKey { get; set; }
        public string ParValue { get; set; }
        public string DtUpdate { get; set; }
        public string Synced { get; set; }
    }
}
