// Stand-in for Limilabs.Proxy (IProxyClient, ProxyFactory, ProxyType) of Limilabs Mail.dll: opens a
// socket to a mail server through an HTTP proxy (CONNECT), for Attach/AttachSSL. The callers reach
// it through clsProxyService.funcGetLimiProxyAsync, which makes it with ProxyFactory.
using System;
using System.Net.Sockets;
using System.Text;

namespace Limilabs.Proxy
{
    public interface IProxyClient
    {
        /// <summary>A socket connected through the proxy to host:port.</summary>
        Socket Connect(string host, int port);
    }

    public enum ProxyType
    {
        Http
    }

    public class ProxyFactory
    {
        public IProxyClient CreateProxy(ProxyType type, string proxyHost, int proxyPort)
        {
            return CreateProxy(type, proxyHost, proxyPort, null, null);
        }

        public IProxyClient CreateProxy(ProxyType type, string proxyHost, int proxyPort, string user, string password)
        {
            return new clsHttpProxyClient(proxyHost, proxyPort, user, password);
        }
    }

    internal class clsHttpProxyClient : IProxyClient
    {
        private readonly string _Host, _User, _Password;
        private readonly int _Port;

        internal clsHttpProxyClient(string pHost, int pPort, string pUser, string pPassword)
        {
            _Host = pHost; _Port = pPort; _User = pUser; _Password = pPassword;
        }

        /// <summary>Sends CONNECT host:port and takes the socket when the proxy answers 2xx.</summary>
        public Socket Connect(string host, int port)
        {
            Socket varSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            varSocket.Connect(_Host, _Port);
            string varRequest = "CONNECT " + host + ":" + port + " HTTP/1.1\r\nHost: " + host + ":" + port + "\r\n";
            if (!string.IsNullOrEmpty(_User))
            {
                varRequest += "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_User + ":" + _Password)) + "\r\n";
            }
            varSocket.Send(Encoding.ASCII.GetBytes(varRequest + "\r\n"));

            StringBuilder varAnswer = new StringBuilder();
            byte[] varByte = new byte[1];
            while (!varAnswer.ToString().EndsWith("\r\n\r\n"))
            {
                if (varSocket.Receive(varByte) == 0) break;
                varAnswer.Append((char)varByte[0]);
            }
            string[] varStatus = varAnswer.ToString().Split(' ');
            if (varStatus.Length < 2 || !varStatus[1].StartsWith("2"))
            {
                varSocket.Close();
                throw new SocketException((int)SocketError.ConnectionRefused);
            }
            return varSocket;
        }
    }
}
