/*
 * Runs a TCP socket server that takes one request per connection, passes it to a handler chosen by
 * a factory, and writes back a reply before closing that connection. funcStartServerAsync loads
 * configuration and binds the listener. It does this only when the channel's configured address
 * equals the machine name and no listener exists yet, and then it starts a background thread. That
 * thread issues BeginAccept in a loop and waits on the shared static ManualResetEvent after each
 * one, so only one accept is pending at a time. Each accepted socket carries a StateObject through
 * the receive callbacks, which collect decoded text until the request is whole.
 * funcProcessDataAsync then builds the reply, funcSendToClient sends it, and the send callback
 * shuts the socket down.
 */
namespace srv.fiscal.io.Integration.ApiServer
{
    using System;
    using System.IO;
    using System.Net.Mime;
    using System.Net.Sockets;
    using System.Net;
    using System.Threading;
    using Newtonsoft.Json;
    using data.fiscal.io;
    using util.fiscal.io;
    using System.Text;
    using System.Threading.Tasks;

    // State object for reading client data asynchronously  
    public class StateObject
    {
        // Client  socket.  
        public Socket workSocket = null;
        // Size of receive buffer.  
        public const int BufferSize = 1024;
        // Receive buffer.  
        public byte[] buffer = new byte[BufferSize];
        // Received data string.  
        public StringBuilder sb = new StringBuilder();
        // UTF-8 decoder that keeps a character split between two reads.
        public Decoder decoder = Encoding.UTF8.GetDecoder();
    }
    /// <summary>
    /// The listening socket and the accept event are static, so they are shared by every instance.
    /// The instance fields hold the configuration, tracer and channel that the callbacks read.
    /// </summary>
    public class clsSocketApiServer
    {
        private Thread varThreadList;

        protected Configuration varclsConfig;
        protected clsTraceService varclsTracer;
        protected Channel varclsChannel;


        private clsApiRequestFactory varRequestFactory = new clsApiRequestFactory();

        /// <summary>
        /// Once this is set, later calls to funcStartServerAsync in the same process return without
        /// binding a second listener.
        /// </summary>
        private static Socket varSocketServer = null;

        /// <summary>
        /// Connects the listener thread and the accept callback: it is reset before each
        /// BeginAccept and set in the callback, so the next accept is only posted after the
        /// previous one has completed.
        /// </summary>
        public static ManualResetEvent varAllDone = new ManualResetEvent(false);

        public async Task<clsReturn> funcStartServerAsync(clsTraceService pclsTracer, Channel pclsChannel)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The configuration loaded here is given to the request factory for every request.
                varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
                varclsTracer = pclsTracer;
                varclsChannel = pclsChannel;
                // The configured address is compared with the machine name, and "" is passed as
                // the fallback value. Hosts that do not match return an empty clsReturn with no
                // error and no listener.
                if (!clsFunction.funcGetValue(varclsChannel.SockSrvIn_IPAddress, "").Equals(Environment.MachineName))
                {
                    return varclsReturnFunc;
                }

                if (varSocketServer != null)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", "-> Iniciando Fiscal.io Socket Server", "funcStartServerAsync");

                int varPort = clsFunction.funcConvStrToInt(varclsChannel.SockSrvIn_Port);
                // The same value is resolved through DNS as a host name, so it serves both as the
                // machine-name check and as the host to bind.
                IPHostEntry hostEntry = Dns.GetHostEntry(varclsChannel.SockSrvIn_IPAddress);
                IPEndPoint varipEndPoint = null;
                // Only IPv4 addresses are used; when there are several, the last one and the
                // socket created for it are kept. When there are none, varSocketServer stays null,
                // Bind throws, and the exception goes to the catch below.
                foreach (IPAddress address in hostEntry.AddressList)
                {
                    if (address.AddressFamily.Equals(AddressFamily.InterNetwork))
                    {
                        varipEndPoint = new IPEndPoint(address, varPort);
                        varSocketServer = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    }
                }

                varSocketServer.Bind(varipEndPoint);
                // Up to 100 connections may wait in the backlog before they are accepted.
                varSocketServer.Listen(100);

                // As a background thread, it does not keep the process alive; it runs
                // funcStartListener for as long as the process lives.
                varThreadList = new Thread(funcStartListener) { IsBackground = true };
                varThreadList.Start();

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", "-> Fiscal.io Socket Server iniciado com sucesso.", "funcStartServerAsync");

            }
            catch (Exception ex)
            {
                // Start-up failures are reported through the returned clsReturn and the trace
                // rather than thrown to the caller.
                varclsReturnFunc.AddException(ex);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api Socket", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcStartServerAsync");
            }

            return varclsReturnFunc;
        }

        private void funcStartListener(object s)
        {
            // Each pass waits for exactly one accept to complete before posting the next one.
            while (true)
            {
                funcProcessRequest();
            }
        }

        private void funcProcessRequest()
        {
            try
            {
                // The reset must come before BeginAccept. Otherwise the Set left by the previous
                // callback would let WaitOne return at once and post another accept early.
                varAllDone.Reset();
                varSocketServer.BeginAccept(new AsyncCallback(funcAcceptCallback), varSocketServer);
                // If BeginAccept throws, the catch logs the error and the loop tries again
                // straight away.
                varAllDone.WaitOne();
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api Socket", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcProcessRequest");
            }
        }

        private void funcAcceptCallback(IAsyncResult pAsyncResult)
        {
            try
            {
                // The event is signalled first so the listener thread can post the next accept
                // while this connection is still being read.
                varAllDone.Set();

                Socket varListener = (Socket)pAsyncResult.AsyncState;

                Socket varHandler = varListener.EndAccept(pAsyncResult);

                // Create the state object.  
                StateObject varStateObject = new StateObject();
                varStateObject.workSocket = varHandler;

                AsyncCallback varasyncCallback = new AsyncCallback(funcReadCallback);


                // Starts the receive chain for this connection; the StateObject carries the
                // socket, buffer and collected text into each funcReadCallback.
                varHandler.BeginReceive(varStateObject.buffer, 0, StateObject.BufferSize, 0, varasyncCallback, varStateObject);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api Socket", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcAcceptCallback");
            }
        }

        private void funcReadCallback(IAsyncResult pAsyncResult)
        {
            try
            {
                string varContent = string.Empty;

                // Retrieve the state object and the handler socket  
                // from the asynchronous state object.  
                StateObject varStateObject = (StateObject)pAsyncResult.AsyncState;
                Socket varHandler = varStateObject.workSocket;

                // Read data from the client socket.   
                int varBytesRead = varHandler.EndReceive(pAsyncResult);

                // Zero bytes means the client closed its side, so the connection is dropped
                // without a reply.
                if (varBytesRead <= 0)
                {
                    return;
                }

                // There  might be more data, so store the data received so far.  
                char[] varChars = new char[varStateObject.decoder.GetCharCount(varStateObject.buffer, 0, varBytesRead)];
                // The decoder keeps state between reads. A two-byte character whose first byte
                // ends one 1024-byte buffer is therefore emitted on the next read instead of being
                // split.
                varStateObject.decoder.GetChars(varStateObject.buffer, 0, varBytesRead, varChars, 0);
                string varChunk = new string(varChars);

                varStateObject.sb.Append(varChunk);

                // Reading continues while bytes are already waiting or the JSON object is still
                // open. For example, a 1500-byte body arriving as 1024 + 476 bytes leaves the
                // depth at 1 after the first read, so the receive is posted again.
                if (varHandler.Available > 0 || !funcIsWholeRequest(varStateObject.sb.ToString()))
                {
                    AsyncCallback ascallback = new AsyncCallback(funcReadCallback);

                    varHandler.BeginReceive(varStateObject.buffer, 0, StateObject.BufferSize, 0, ascallback, varStateObject);
                    return;
                }

                varContent = varStateObject.sb.ToString();

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", "-> Inicio de Http Request", "funcReadCallback");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", "-> Socket Request Content " + varContent, "funcReadCallback");

                // Calling .Result blocks this callback thread until the handler has finished.
                clsReturn varclsReturnFunc = funcProcessDataAsync(varContent).Result;

                string varResponse = string.Empty;

                // An error, or a result without an "Object" value, is sent as the serialized
                // clsReturn. Otherwise the "Object" value is sent as it is.
                if (varclsReturnFunc.HasError || !varclsReturnFunc.HasValue("Object"))
                {
                    varResponse = JsonConvert.SerializeObject(varclsReturnFunc);
                }
                else
                {
                    varResponse = varclsReturnFunc.GetValue("Object");
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", "-> Socket Response Content " + varResponse, "funcReadCallback");

                // The send callback closes the socket, so each connection serves exactly one
                // request and one reply.
                funcSendToClient(varHandler, varResponse);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api Socket", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcReadCallback");
            }
        }

        /// <summary>
        /// A request is whole once its JSON object is closed: the client sends no length nor end
        /// mark and waits for the answer on the same socket, so a request that came in several
        /// segments is read on until then. A request that is no JSON object (/GET/...) is whole as read.
        /// </summary>
        private static bool funcIsWholeRequest(string pContent)
        {
            // Any text that does not start with '{' after leading whitespace, such as a /GET/
            // path, counts as whole.
            if (!pContent.TrimStart().StartsWith("{"))
            {
                return true;
            }
            // Braces are counted only outside string literals, and a backslash skips the next
            // character so that \" does not end a string. For {"a":"}"}, the quoted } is ignored
            // and the depth ends at 0.
            int varDepth = 0;
            bool varInString = false;
            for (int i = 0; i < pContent.Length; i++)
            {
                if (varInString)
                {
                    if (pContent[i] == '\\') i++;
                    else if (pContent[i] == '"') varInString = false;
                }
                else if (pContent[i] == '"') varInString = true;
                else if (pContent[i] == '{') varDepth++;
                else if (pContent[i] == '}') varDepth--;
            }
            // For {"a":1 the depth is 1, so the result is false and funcReadCallback keeps
            // reading; once the closing } arrives, the depth is 0 and the result is true.
            return varDepth <= 0 && !varInString;
        }

        private void funcSendToClient(Socket pHandler, string pContent)
        {
            try
            {
                // The reply is encoded as UTF-8, the same encoding used to decode the request.
                byte[] varSendData = Encoding.UTF8.GetBytes(pContent);

                AsyncCallback varasyncCallback = new AsyncCallback(funcSendCallback);

                // The socket itself is passed as the callback state so funcSendCallback can
                // complete the send and close the connection.
                pHandler.BeginSend(varSendData, 0, varSendData.Length, 0, varasyncCallback, pHandler);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api Socket", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcSendToClient");
            }
        }

        private void funcSendCallback(IAsyncResult pAsyncResult)
        {
            try
            {
                Socket varHandler = (Socket)pAsyncResult.AsyncState;

                varHandler.EndSend(pAsyncResult);

                // The socket is shut down in both directions and closed only after EndSend has
                // completed, so the whole reply is sent first.
                varHandler.Shutdown(SocketShutdown.Both);
                varHandler.Close();

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api Socket", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcSendCallback");
            }
        }


        private async Task<clsReturn> funcProcessDataAsync(string pRequest)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The factory chooses the handler from the raw request text; a null result means
                // the request was not recognised, and code 9999 is returned.
                intApiRequestData varApiRequestData = varRequestFactory.funcGetClass(varclsConfig, varclsChannel, varclsTracer, pRequest);

                if (varApiRequestData == null)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Solicitação e/ou conteúdo inválido."));
                    return varclsReturnFunc;
                }

                // For /GET/ requests, the raw text is passed as both arguments; otherwise the
                // first argument is empty and the raw text is passed as the second.
                if (pRequest.Contains("/GET/"))
                {
                    varclsReturnFunc = await varApiRequestData.funcExecuteAsync(pRequest, pRequest);
                }
                else
                {
                    varclsReturnFunc = await varApiRequestData.funcExecuteAsync(string.Empty, pRequest);
                }



            }
            catch (Exception ex)
            {
                // The exception is recorded in the returned clsReturn, which funcReadCallback then
                // turns into the reply sent to the client.
                varclsReturnFunc.AddException(ex);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api Socket", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcProcessDataAsync");
            }

            return varclsReturnFunc;
        }
    }
}
