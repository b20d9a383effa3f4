/*
 * Keeps an intXmlObject for PDF output of CFe-SAT events. Both funcGenerateAsync and
 * funcGetReportAsync record a NotImplementedException inside the returned clsReturn instead of
 * throwing it.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Schema;

using data.fiscal.io;
using plugin.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsPDFCFeSatEven : clsAbsPdfObject, intPdfObject
    {
        public bool isRetry { get; set; }

        public clsPDFCFeSatEven(intXmlObject pXmlObject)
        {
            _XmlObject = pXmlObject;
        }

        public override async Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            clsReturn varclsReturattn = new clsReturn();

            // The exception is recorded through AddException and never thrown, so callers see the
            // failure only by inspecting the returned result.
            varclsReturattn.AddException(new NotImplementedException());

            return varclsReturattn;
        }

        public async Task<clsReturn> funcGetReportAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            clsReturn varclsReturattn = new clsReturn();

            varclsReturattn.AddException(new NotImplementedException());

            return varclsReturattn;
        }
    }
}
