/*
 * Contract for one asynchronous call that takes a filial, a document key, a certificate, a batch
 * id and a count string, and yields a clsReturn.
 */
using data.fiscal.io;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.DFeData
{
    public interface intDFeData
    {
        Task<clsReturn> funcGetXmlDocAsync(FilialView pclsFilial, string pDocKey, X509Certificate pCertificate, string pBatchId, string pTotCont);
    }
}
