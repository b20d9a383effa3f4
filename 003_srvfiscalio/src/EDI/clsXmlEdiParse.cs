/*
 * Gives public access to the inherited funcGetDocValueListAsync for a document and its parsed XML,
 * returning that result unchanged.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using util.fiscal.io;
using System.Xml;

namespace srv.fiscal.io.EDI
{
    public class clsXmlEdiParse : clsAbsEdiObject
    {
        //---------------------------------------------------------------------
        public async Task<clsReturn> funcGetValuesAsync(Document pclsDoc, XmlDocument pXmlObject)
        {
            return await this.funcGetDocValueListAsync(pclsDoc, pXmlObject);
        }
    }
}
