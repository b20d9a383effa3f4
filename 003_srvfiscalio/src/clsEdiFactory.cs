/*
 * Picks the EDI generator for an EDI type or a document model: NOTFIS for NFe and CONEMB for CTe,
 * each built with the given configuration and XML object. Any other input yields null, which
 * callers must check.
 */
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
	public class clsEdiFactory
	{
		public intEdiObject funcGetDocClass(Configuration pclsConfig, intXmlObject pXmlObject, enEdiType pEdiType)
		{
			if (pEdiType.Equals(enEdiType.EdiNotFis))
			{
				return new clsEdiNotfis(pclsConfig, pXmlObject);
			}
			if (pEdiType.Equals(enEdiType.EditConemb))
			{
				return new clsEdiConemb(pclsConfig, pXmlObject);
			}
			return null;
		}

		public intEdiObject funcGetDocClass(Configuration pclsConfig, intXmlObject pXmlObject, string pDocModel)
		{
			if (clsFunction.funcIsNFe(pDocModel))
			{
				return new clsEdiNotfis(pclsConfig, pXmlObject);
			}

			if (clsFunction.funcIsCTe(pDocModel))
			{
				return new clsEdiConemb(pclsConfig, pXmlObject);
			}

			return null;
		}
	}
}
