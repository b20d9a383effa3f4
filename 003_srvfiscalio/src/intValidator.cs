/*
 * Contract for a synchronous check of a document against its parsed XML.
 */
using data.fiscal.io;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intValidator
    {
        clsReturn funcExecute(Document pclsDocument, XmlDocument pXmlDoc);
    }
}
