using System;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace data.fiscal.io
{
    /// <summary>
    /// The file of a certificate (key Serial): its password and its content (the PFX bytes, a
    /// binary column read and written by clsDataCertContent).
    /// </summary>
    public class CertContent
    {
        [Key]
        public string Serial { get; set; }
        public string Password { get; set; }
        public MemoryStream Content { get; set; }
    }

    /// <summary>
    /// A certificate row as a text source holds it: the content in base64.
    /// </summary>
    public class CertContentText
    {
        [Key]
        public string Serial { get; set; }
        public string Password { get; set; }
        public string Content { get; set; }
    }
}
