/*
 * Supplies certificate-validation callbacks for HTTPS connections: an ICertificatePolicy
 * implementation and static methods matching the RemoteCertificateValidationCallback signature. A
 * caller chooses which static method to register for a connection.
 */
using System.Net;
using System.ServiceProcess;

using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using plugin.fiscal.io;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsValidadeCertificatePolicy : ICertificatePolicy
    {
        public bool CheckValidationResult(ServicePoint sp, X509Certificate cert, WebRequest req, int problem)
        { 
            return true;
        }

        public static bool ValidateServerCertficate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors policyErrors)
        {
            // Accepts the server certificate only when the TLS handshake reported no policy
            // errors, such as a name mismatch or an untrusted chain.
            return policyErrors == SslPolicyErrors.None;
        }

        public static bool NotValidServerCertficate(
          object sender,
          X509Certificate certificate,
          X509Chain chain,
          SslPolicyErrors policyErrors)
        {
            return true;
        }
    } // class clsValidadeCertificatePolicy
} // namespace srv.fiscal.io
