using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A digital certificate (key CrtSerial) with its holder, issuer, type (A1/A3), validity dates
    /// (text) and master key.
    /// </summary>
    public class Certificate
    {
        [Key]
        public string CrtSerial { get; set; }
        public string CrtIdent { get; set; }
        public string CrtTitular { get; set; }
        public string CrtEmail { get; set; }
        public string CrtIssuer { get; set; }
        public string CrtType { get; set; }
        public string CrtDtBegin { get; set; }
        public string CrtDtEndOf { get; set; }
        public string CrtMastKey { get; set; }
        public string CrtContent { get; set; }
        public string Synced { get; set; }
    }
}
