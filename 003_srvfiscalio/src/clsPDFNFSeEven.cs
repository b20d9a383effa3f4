/*
 * Keeps the XML object given at construction in the inherited _XmlObject field so the shared PDF
 * base works from it. Both async entry points hand their outcome back inside a clsReturn rather
 * than throwing, so callers must inspect that result.
 */
using plugin.fiscal.io;
using util.fiscal.io;
using System;
using System.Threading.Tasks;
using data.fiscal.io;
using Document = data.fiscal.io.Document;

namespace srv.fiscal.io
{
	public class clsPDFNFSeEven : clsAbsPdfObject, intPdfObject
	{
		/// <summary>
		/// The argument is stored without a check, so a null XML object is kept as is.
		/// </summary>
		public clsPDFNFSeEven(intXmlObject pXmlObject) { _XmlObject = pXmlObject; }

		public bool isRetry { get; set; }
		public override async Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
		{
			var varclsReturn = new clsReturn();
			varclsReturn.AddException(new NotImplementedException());
			return varclsReturn;
		}

		public async Task<clsReturn> funcGetReportAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
		{
			var varclsReturn = new clsReturn();
			varclsReturn.AddException(new NotImplementedException());
			return varclsReturn;
		}
	}
}
