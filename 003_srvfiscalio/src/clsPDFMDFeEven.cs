/*
 * Holds the XML object for an MDFe event PDF in the inherited _XmlObject and exposes an isRetry
 * flag. Report generation comes from clsAbsPdfObject.
 */
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsPDFMDFeEven : clsAbsPdfObject, intPdfObject
    {
        //-------------------------------------------------------------------------
        //-- Propriedades
        //-------------------------------------------------------------------------
        public bool isRetry { get; set; }
        //-------------------------------------------------------------------------
        //-- Construtor
        //-------------------------------------------------------------------------
        public clsPDFMDFeEven(intXmlObject pXmlObject)
        {
            this._XmlObject = pXmlObject;
        }
    }
}
