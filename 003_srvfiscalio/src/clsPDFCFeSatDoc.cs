/*
 * Wraps the intXmlObject handed to the constructor for PDF handling of CFe-SAT documents. Both
 * funcGenerateAsync and funcGetReportAsync return a newly created clsReturn, and isRetry is a
 * settable flag.
 */
using System.Threading.Tasks;
using System.Xml.Schema;

using data.fiscal.io;
using plugin.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsPDFCFeSatDoc : clsAbsPdfObject, intPdfObject
    {
        public bool isRetry { get; set; }
        
        public clsPDFCFeSatDoc(intXmlObject pXmlObject)
        {
            _XmlObject = pXmlObject;
        }

        public override async Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            return new clsReturn();
        }

        public async Task<clsReturn> funcGetReportAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            return new clsReturn();
        }
    }
}
