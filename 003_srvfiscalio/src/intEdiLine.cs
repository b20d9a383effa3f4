/*
 * Contract that produces one EDI result from a filial, a document and its parsed XmlDocument.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intEdiLine
    {
        Task<clsReturn> funcGetLineAsync(FilialView pclsFilial, Document pclsDocument, XmlDocument pXmlObject);
    }
}
