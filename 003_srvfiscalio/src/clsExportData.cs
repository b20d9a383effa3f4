/*
 * Holds export settings as plain properties: a DFe folder path and six boolean switches, each
 * false by default, with no behaviour of its own.
 */
using System.Net.Http;
using data.fiscal.io;
using srv.fiscal.io.Properties;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsExportData
    {
        public string DFeFolder { get; set; }
        public bool DFeDoc { get; set; } = false;
        public bool DFeEvt { get; set; } = false;
        public bool DFeXML { get; set; } = false;
        public bool DFePDF { get; set; } = false;
        public bool DFeNotFis { get; set; } = false;
        public bool DFeConemb { get; set; } = false;
    }
}
