/*
 * Routes a CTe XML document to the shared funcSaveXmlObjItemAsync. A "CTeLog" wrapper takes
 * priority: each one's child nodes are saved as a group, and the results are combined. Failing
 * that, all "CTe" elements are saved in one call. A document with neither gets an out-of-scope
 * ProcType and an error message with code "888".
 */
namespace srv.fiscal.io
{
    using data.fiscal.io;
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Threading.Tasks;
    using System.Xml;
    using util.fiscal.io;

    public partial class clsXMLCTeBatch : clsAbsXmlObject, intXmlObject
    {
        public clsXMLCTeBatch(Configuration pclsConfig, Boolean pReload)
        {
            this._clsConfig = pclsConfig;
            this._Reload = pReload;
        }

        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varXmlDocument = pOptions.ParXmlObject;

                // Matches by tag name at any depth, so several wrappers each produce their own
                // call.
                XmlNodeList varXmlNodeListLog = varXmlDocument.GetElementsByTagName("CTeLog");
                if (varXmlNodeListLog != null && varXmlNodeListLog.Count > 0)
                {
                    foreach (XmlElement varXmlNode in varXmlNodeListLog)
                    {
                        var varReturn = await this.funcSaveXmlObjItemAsync(pOptions, varXmlNode.ChildNodes, "CTe");
                        varclsReturnFunc.AddRange(varReturn);
                    }
                    // Returning here means bare "CTe" elements are never searched once any wrapper
                    // exists.
                    return varclsReturnFunc;
                }

                varXmlNodeListLog = varXmlDocument.GetElementsByTagName("CTe");
                if (varXmlNodeListLog != null && varXmlNodeListLog.Count > 0)
                {
                    // This single call's result replaces the empty accumulator.
                    varclsReturnFunc = await this.funcSaveXmlObjItemAsync(pOptions, varXmlNodeListLog, "CTe");
                    return varclsReturnFunc;
                }

                varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                var varMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.");
                varclsReturnFunc.AddMessage(varMessage);
            }
            catch (Exception ex)
            {
                // A null ParXmlObject or a failing save surfaces here as a recorded exception
                // rather than a throw.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
    }
}
