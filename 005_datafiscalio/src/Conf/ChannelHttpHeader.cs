using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// An HTTP header a web-API channel sends (name and value).
    /// </summary>
    public class ChannelHttpHeader
    {
        [Key]
        public string Channel { get; set; }
        [Key]
        public string HeaderName { get; set; }
        public string HeaderValue { get; set; }
    }
}
