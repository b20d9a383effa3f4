using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Where a web-API receiving channel stopped, per document type: DFePointer is the date (or id)
    /// reached for DFeType.
    /// </summary>
    public class ChannelPointer
    {
        [Key]
        public string Channel { get; set; }
        [Key]
        public string DFeType { get; set; }
        public string DFePointer { get; set; }
    }
}
