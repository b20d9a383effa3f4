/*
 * Sends an object as JSON over a plain TCP connection and returns the server's text reply inside a
 * clsReturn. funcApiPost calls funcGetSocketClient, which resolves the host and connects to the
 * first address that accepts, then sends, reads once into _BytesSize, closes the socket and sorts
 * the reply into error or success. Failures travel as messages in the returned clsReturn rather
 * than as thrown exceptions.
 */
namespace srv.fiscal.io.Integration.ApiSocket
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using Newtonsoft.Json;
    using System.IO;

    using util.fiscal.io;
    using System.Security.Policy;
    using SharpCompress;


    public abstract class clsAbsApiSocket
    {
        protected clsReturn funcGetSocketClient(string pIpAddress, string pIpPort)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(pIpAddress);

                Socket varSocketClient = null;

                foreach (IPAddress address in hostEntry.AddressList)
                {
                    try
                    {
                        var varIpPort = clsFunction.funcConvStrToInt(pIpPort);
                        IPEndPoint varIPEndPoint = new IPEndPoint(address, varIpPort);

                        varSocketClient = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        varSocketClient.Connect(varIPEndPoint);

                        // A successful connect wipes the messages from earlier refused addresses,
                        // so HasError below is true only when every address failed.
                        varclsReturnFunc.ClearMessages();
                        varclsReturnFunc.ClearValues();

                        break;
                    }
                    catch (Exception ex)
                    {
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
                    }

                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // An empty address list skips the loop without error, so a null socket is stored
                // here.
                varclsReturnFunc.AddValue(new clsValue("SocketClient", varSocketClient));

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }

        protected clsReturn funcApiPost(string pIpAddress, string pIpPort, object pObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The socket result replaces the fresh clsReturn, so "SocketClient" stays among
                // its values next to "SocketResponse".
                varclsReturnFunc = funcGetSocketClient(pIpAddress, pIpPort);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                Socket varSocketClient = (Socket)varclsReturnFunc.GetObject("SocketClient");

                // Reached when resolution returned no addresses: the call ends with neither an
                // error nor a response.
                if (varSocketClient == null)
                {
                    return varclsReturnFunc;
                }

                string varJson = JsonConvert.SerializeObject(pObject, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
                byte[] varJsonBytes = Encoding.ASCII.GetBytes(varJson);

                varSocketClient.Send(varJsonBytes);

                // A single Receive fills at most 1024 bytes, and only the count actually received
                // is decoded.
                var varBytesRec = varSocketClient.Receive(_BytesSize);
                string varResponse = Encoding.ASCII.GetString(_BytesSize, 0, varBytesRec);

                varSocketClient.Shutdown(SocketShutdown.Both);
                varSocketClient.Close();

                // The program's own socket API answers an error with its clsReturn as JSON (first message "E")
                if (varResponse.Equals("ERR") || varResponse.StartsWith("{\"Messages\":[{\"Type\":\"E\""))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varResponse));
                    return varclsReturnFunc;
                }

                varclsReturnFunc.AddMessage(new clsMessage("S", "7777", varResponse));
                varclsReturnFunc.AddValue(new clsValue("SocketResponse", varResponse));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Owned by the instance and reused by every funcApiPost call on it.
        /// </summary>
        private byte[] _BytesSize = new byte[1024];



    }
}
