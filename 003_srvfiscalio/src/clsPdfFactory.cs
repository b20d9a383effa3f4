/*
 * Chooses the PDF class for fiscal XML: funcGetDocClass returns a document class and
 * funcGetEventClass an event class, each built around the same intXmlObject. Both test pModel with
 * the clsFunction predicates in the same order, NFe, NFCe, CTe, MDFe, CFeSat, NFSe, and the first
 * that accepts it wins.
 */
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsPdfFactory
    {
        public intPdfObject funcGetDocClass(intXmlObject pXmlObject, string pModel)
        {
            // The order matters only if two predicates accept the same model, since the first true
            // check decides the class.
            if (clsFunction.funcIsNFe(pModel))
            {
                return new clsPDFNFeDoc(pXmlObject);
            }
            else if (clsFunction.funcIsNFCe(pModel))
            {
                return new clsPDFNFCeDoc(pXmlObject);
            }
            else if (clsFunction.funcIsCTe(pModel))
            {
                return new clsPDFCTeDoc(pXmlObject);
            }
            else if (clsFunction.funcIsMDFe(pModel))
            {
                return new clsPDFMDFeDoc(pXmlObject);
            }
            else if (clsFunction.funcIsCFeSat(pModel))
            {
                return new clsPDFCFeSatDoc(pXmlObject);
            }
            else if (clsFunction.funcIsNFSe(pModel))
            {
                return new clsPDFNFSeDoc(pXmlObject);
            }

            // A model that no predicate accepts gives null, so callers must check before use.
            return null;
        }


        public intPdfObject funcGetEventClass(intXmlObject pXmlObject, string pModel)
        {
            if (clsFunction.funcIsNFe(pModel))
            {
                return new clsPDFNFeEven(pXmlObject);
            }
            else if (clsFunction.funcIsNFCe(pModel))
            {
                return new clsPDFNFCeEven(pXmlObject);
            }
            else if (clsFunction.funcIsCTe(pModel))
            {
                return new clsPDFCTeEven(pXmlObject);
            }
            else if (clsFunction.funcIsMDFe(pModel))
            {
                return new clsPDFMDFeEven(pXmlObject);
            }
            else if (clsFunction.funcIsCFeSat(pModel))
            {
                return new clsPDFCFeSatEven(pXmlObject);
            }
            else if (clsFunction.funcIsNFSe(pModel))
            {
                return new clsPDFNFSeEven(pXmlObject);
            }

            // Unmatched models give null here too, as in funcGetDocClass.
            return null;
        }
    }
}
