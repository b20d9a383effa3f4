using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// An OAuth scope a channel asks for (cloud drive, e-mail).
    /// </summary>
    public class ChannelScope
    {
        [Key]
        public string Channel { get; set; }
        [Key]
        public string ScValue { get; set; }
    }
}
