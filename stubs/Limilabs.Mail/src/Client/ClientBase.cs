// Stand-in for Limilabs.Client.ClientBase of Limilabs Mail.dll (a commercial library no registry
// serves): the connection part shared by Imap, Pop3 and Smtp, handed on to a MailKit client.
using System;
using System.Net;
using System.Net.Sockets;
using MailKit;
using MailKit.Security;

namespace Limilabs.Client
{
    public abstract class ClientBase
    {
        private string _Host;
        private int _Port;

        /// <summary>
        /// Raised while the TLS handshake checks the server certificate. Without a handler only a
        /// certificate with no SSL policy errors is accepted.
        /// </summary>
        public event EventHandler<ServerCertificateValidateEventArgs> ServerCertificateValidate;

        internal abstract MailService funcGetService();
        internal abstract int DefaultPort { get; }
        internal abstract int DefaultSSLPort { get; }

        internal ClientBase() { }

        internal void funcInit()
        {
            funcGetService().ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                ServerCertificateValidateEventArgs varArgs = new ServerCertificateValidateEventArgs(certificate, chain, errors);
                ServerCertificateValidate?.Invoke(this, varArgs);
                return varArgs.IsValid;
            };
        }

        public bool Connected
        {
            get { return funcGetService().IsConnected; }
        }

        /// <summary>Connects without SSL on the protocol's default port.</summary>
        public void Connect(string host)
        {
            Connect(host, DefaultPort, false);
        }

        /// <summary>Connects without SSL.</summary>
        public void Connect(string host, int port)
        {
            Connect(host, port, false);
        }

        /// <summary>Connects; with useSSL the connection is TLS from the first byte.</summary>
        public void Connect(string host, int port, bool useSSL)
        {
            funcRun(() => funcGetService().Connect(host, port, useSSL ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None));
            _Host = host;
            _Port = port;
        }

        /// <summary>Connects with SSL on the protocol's default SSL port.</summary>
        public void ConnectSSL(string host)
        {
            Connect(host, DefaultSSLPort, true);
        }

        /// <summary>
        /// Turns the plain connection into TLS with the protocol's STARTTLS command. MailKit sends
        /// STARTTLS only while connecting, so the plain connection is closed and opened again to the
        /// same host and port with STARTTLS required; it fails when the server does not offer it.
        /// </summary>
        public void StartTLS()
        {
            if (!Connected || _Host == null)
                throw new InvalidOperationException("StartTLS needs a connection opened with Connect.");
            funcRun(() =>
            {
                funcGetService().Disconnect(true);
                funcGetService().Connect(_Host, _Port, SecureSocketOptions.StartTls);
            });
        }

        /// <summary>Uses a socket already connected to the server (through a proxy, say).</summary>
        public void Attach(Socket socket)
        {
            IPEndPoint varEndPoint = socket.RemoteEndPoint as IPEndPoint;
            funcRun(() => funcGetService().Connect(socket, varEndPoint?.Address.ToString() ?? "localhost", varEndPoint?.Port ?? DefaultPort, SecureSocketOptions.None));
        }

        /// <summary>Uses a socket already connected to the server and starts TLS on it for host.</summary>
        public void AttachSSL(Socket socket, string host)
        {
            IPEndPoint varEndPoint = socket.RemoteEndPoint as IPEndPoint;
            funcRun(() => funcGetService().Connect(socket, host, varEndPoint?.Port ?? DefaultSSLPort, SecureSocketOptions.SslOnConnect));
        }

        /// <summary>Logs out and closes the connection.</summary>
        public void Close()
        {
            funcRun(() => funcGetService().Disconnect(true));
        }

        internal void funcLogin(string pUser, string pPassword)
        {
            funcRun(() => funcGetService().Authenticate(pUser, pPassword));
        }

        internal void funcLoginOAuth2(string pUser, string pAccessToken)
        {
            funcRun(() => funcGetService().Authenticate(new SaslMechanismOAuth2(pUser, pAccessToken)));
        }

        /// <summary>
        /// A refusal by the server (a NO/BAD/-ERR/5xx answer or a failed login) is thrown as
        /// ServerException, as Mail.dll does; other errors pass unchanged. The program shares one
        /// client between threads (the parallel send tasks of clsEmailSmtp), so the calls on a
        /// client run one at a time, under MailKit's SyncRoot (its clients are not thread-safe).
        /// </summary>
        internal void funcRun(Action pAction)
        {
            funcRun<object>(() => { pAction(); return null; });
        }

        internal T funcRun<T>(Func<T> pFunc)
        {
            try
            {
                lock (funcGetService().SyncRoot) return pFunc();
            }
            catch (CommandException ex)
            {
                throw new ServerException(ex.Message, ex);
            }
            catch (AuthenticationException ex)
            {
                throw new ServerException(ex.Message, ex);
            }
        }
    }
}
