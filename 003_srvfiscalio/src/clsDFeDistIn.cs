/*
 * Data models with settable properties and no behavior. SrvScanInDataModel is the JSON shape that
 * funcGetListAsync deserializes. Its Gzip text is unzipped and parsed as XML, and a null
 * MessageList is replaced with an empty list before its messages are copied out. SrvScanInstModel
 * is the body that funcPostScanInstAsync posts.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class SrvScanInstModel
    {
        public string CNPJ { get; set; }
        public string DocType { get; set; }
        public string InstId { get; set; }
        /// <summary>
        /// Held as a string, while funcGetListAsync takes its NSU point as a long.
        /// </summary>
        public string NsuPoint { get; set; }
        public string LastScan { get; set; }
        public string LastStat { get; set; }
        public string Message { get; set; }
    }

    public class SrvScanInDataModel
    {
        public string Gzip { get; set; }
        public List<clsMessage> MessageList { get; set; }
    }

    public class DFeMasterModel
    {
        public string dmId { get; set; }
        public string dmState { get; set; }
        public string dmType { get; set; }
        public string dmIdent { get; set; }
        public string dmCert { get; set; }
        public string dmKeyScan { get; set; }
        public string dmKeyInut { get; set; }
        public string dmXmlJurd { get; set; }
        public string dmXmlHtml { get; set; }
        public string dmLowCost { get; set; }
    }

    public class ContactStatusModel
    {
        public string ctsEmail { get; set; }
        public string ctsStatus { get; set; }
        public string ctsReason { get; set; }
        public string ctsDtTime { get; set; }
    }
}
