using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A tax-authority endpoint (key ID): for service SERVIC, state ESTADO, document type DOCTYP and
    /// environment WBSENV (tpAmb) the URL WBSADR, SOAP prefix/action WBSOAP, WSDL namespace WBSACT,
    /// operation element WBSTAG, layout version WBSVRS, identifier WBSIDN, the transport that worked
    /// PROTOC and BYWAPI ("X" = through the vendor API).
    /// </summary>
    public class WebService
    {
        [Key]
        public string ID { get; set; }
        public string SERVIC { get; set; }
        public string ESTADO { get; set; }
        public string DOCTYP { get; set; }
        public string WBSENV { get; set; }
        public string WBSADR { get; set; }
        public string WBSOAP { get; set; }
        public string WBSACT { get; set; }
        public string WBSTAG { get; set; }
        public string WBSVRS { get; set; }
        public string WBSIDN { get; set; }
        public string PROTOC { get; set; }
        public string BYWAPI { get; set; }
    }
}
