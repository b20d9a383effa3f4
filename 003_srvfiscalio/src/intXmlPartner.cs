/*
 * Contract for reading an address from XML into a Partner and for saving a partner XML string,
 * with an option to return the saved object.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intXmlPartner
    {
        Partner funcReadAddress(XmlDocument pXmlDocument, Partner pPartner);
        Task<clsReturn> funcSaveXmlObjAsync(string pXmlObject, bool pRetObject = false);
    }
}
