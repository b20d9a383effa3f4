// Stand-in for Limilabs.Client.ServerException and ServerCertificateValidateEventArgs of Limilabs
// Mail.dll: the refusal of a mail server, and the certificate check raised by ClientBase.
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Limilabs.Client
{
    public class ServerException : Exception
    {
        public ServerException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ServerCertificateValidateEventArgs : EventArgs
    {
        internal X509Certificate Certificate;
        internal X509Chain Chain;

        public SslPolicyErrors SslPolicyErrors { get; }

        /// <summary>Starts true only when there are no SSL policy errors; a handler may change it.</summary>
        public bool IsValid { get; set; }

        internal ServerCertificateValidateEventArgs(X509Certificate pCertificate, X509Chain pChain, SslPolicyErrors pErrors)
        {
            Certificate = pCertificate;
            Chain = pChain;
            SslPolicyErrors = pErrors;
            IsValid = pErrors == SslPolicyErrors.None;
        }
    }
}
