/*
 * Routes an MDFe XML document to funcSaveXmlObjItemAsync. Each "MDFeLog" element's child nodes are
 * saved separately and the results merged. Without any such wrapper, every "MDFe" element is saved
 * in one call. If neither tag appears, the result gets an out-of-scope ProcType and an error
 * message coded "888".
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

    public partial class clsXMLMDFeBatch : clsAbsXmlObject, intXmlObject
    {
        public clsXMLMDFeBatch(Configuration pclsConfig, Boolean pReload)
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

                // Searches the whole document, nested elements included.
                XmlNodeList varXmlNodeListLog = varXmlDocument.GetElementsByTagName("MDFeLog");
                if (varXmlNodeListLog != null && varXmlNodeListLog.Count > 0)
                {
                    foreach (XmlElement varXmlNode in varXmlNodeListLog)
                    {
                        var varReturn = await this.funcSaveXmlObjItemAsync(pOptions, varXmlNode.ChildNodes, "MDFe");
                        varclsReturnFunc.AddRange(varReturn);
                    }
                    // Once any wrapper is found, bare "MDFe" elements are not looked for at all.
                    return varclsReturnFunc;
                }

                varXmlNodeListLog = varXmlDocument.GetElementsByTagName("MDFe");
                if (varXmlNodeListLog != null && varXmlNodeListLog.Count > 0)
                {
                    // The result of this one call becomes the returned value.
                    varclsReturnFunc = await this.funcSaveXmlObjItemAsync(pOptions, varXmlNodeListLog, "MDFe");
                    return varclsReturnFunc;
                }

                varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                var varMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.");
                varclsReturnFunc.AddMessage(varMessage);
            }
            catch (Exception ex)
            {
                // A null ParXmlObject or a failing save ends here as a recorded exception.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
    }
}
