/*
 * Posts a file from disk to the socket server set on a channel. It checks the file exists, then
 * builds a clsApiDocSender from the file name and the text returned by
 * clsCompress.funcZipTextToString, addressed to the route "/POST/XML". It sends that through
 * funcApiPost and copies the reply to the value "Object".
 */
namespace srv.fiscal.io.Integration.ApiSocket
{
    using System;
    using System.Net.Sockets;
    using srv.fiscal.io.Integration.ApiServer.ApiModelSender;
    using util.fiscal.io;
    using System.IO;
    using SharpCompress;
    using data.fiscal.io;
    using Newtonsoft.Json;

    public class clsSocketApiClient : clsAbsApiSocket
    {
        public clsReturn funcPostFile(Channel pclsChannel, string pFileType, string pFilial, string pFileSource)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (!File.Exists(pFileSource))
                {
                    clsMessage varMessage = new clsMessage("E", "9999", "Arquivo não encontrado. " + pFileSource);
                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }

                // The key is the bare file name, e.g. "C:\in\35190.xml" gives "35190".
                var varObjKey = Path.GetFileNameWithoutExtension(pFileSource);

                var varObjGzip = clsCompress.funcZipTextToString(File.ReadAllText(pFileSource));

                clsApiDocSender varclsApiDocSender = new clsApiDocSender
                {
                    Company = pFilial,
                    ObjType = pFileType,
                    ObjKey = varObjKey,
                    ObjGzip = varObjGzip,
                    Socket = "/POST/XML",
                };

                // An "ERR" reply or an error clsReturn from the server comes back here as
                // HasError.
                varclsReturnFunc = funcApiPost(pclsChannel.SockSrvOut_IPAddress, pclsChannel.SockSrvOut_Port, varclsApiDocSender);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                string varResponse = varclsReturnFunc.GetValue("SocketResponse");

                // The reply ends up under both "SocketResponse" and "Object".
                varclsReturnFunc.AddValue(new clsValue("Object", varResponse));

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }



    }
}
