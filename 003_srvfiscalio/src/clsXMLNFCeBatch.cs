/*
 * Saves the XML of an NFCe batch through funcSaveXmlObjItemAsync using the "NFe" tags and type
 * "NFe". Every "NFeLog" wrapper's child nodes are saved separately, with results merged. Without
 * any wrapper, all "NFe" elements go in one call. With neither, the result is marked out of scope
 * with error code "888".
 */
namespace srv.fiscal.io
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Threading.Tasks;
    using System.Xml;
    using data.fiscal.io;
    using util.fiscal.io;

    public partial class clsXMLNFCeBatch : clsAbsXmlObject, intXmlObject
    {
        public clsXMLNFCeBatch(Configuration pclsConfig, Boolean pReload)
        {
            this._clsConfig = pclsConfig;
            this._Reload = pReload;
        }

        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            var varclsReturnFunc = new clsReturn();

            var varclsXmlFactory = new clsXmlFactory();

            try
            {
                var varXmlDocument = pOptions.ParXmlObject;

                // Tag search spans every depth, so nested wrappers are each processed.
                XmlNodeList varXmlNodeListLog = varXmlDocument.GetElementsByTagName("NFeLog");
                if (varXmlNodeListLog != null && varXmlNodeListLog.Count > 0)
                {
                    foreach (XmlElement varXmlNode in varXmlNodeListLog)
                    {
                        var varReturn = await this.funcSaveXmlObjItemAsync(pOptions, varXmlNode.ChildNodes, "NFe");
                        varclsReturnFunc.AddRange(varReturn);
                    }
                    // A document with wrappers never reaches the bare "NFe" search.
                    return varclsReturnFunc;
                }

                varXmlNodeListLog = varXmlDocument.GetElementsByTagName("NFe");
                if (varXmlNodeListLog != null && varXmlNodeListLog.Count > 0)
                {
                    // The single call's result replaces the accumulator.
                    varclsReturnFunc = await this.funcSaveXmlObjItemAsync(pOptions, varXmlNodeListLog, "NFe");
                    return varclsReturnFunc;
                }

                varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                var varMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.");
                varclsReturnFunc.AddMessage(varMessage);
            }
            catch (Exception ex)
            {
                // A null ParXmlObject or a failing save is recorded here instead of propagating.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;

        }
    }
}
