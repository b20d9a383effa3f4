/*
 * Declares the extension entity, keyed by plGuid alone, whose other fields are descriptive text.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// An installed extension (key plGuid).
    /// </summary>
    public class Plugin
    {
        [Key]
        public string plGuid { get; set; }
        public string plName { get; set; }
        public string plDescript { get; set; }
        public string plAuthor { get; set; }
        public string plVersion { get; set; }
    }
}
