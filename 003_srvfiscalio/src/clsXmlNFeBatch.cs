/*
 * Saves a batch of NF-e XML by finding the document nodes and passing them to
 * funcSaveXmlObjItemAsync with the "NFe" type. NFeLog wrappers are tried first, and each one's
 * child nodes are saved as one group. Bare NFe elements are used only when no NFeLog exists. A
 * document with neither is marked out of scope with message 888.
 */
using System;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsXMLNFeBatch : clsAbsXmlObject, intXmlObject
    {
        #region Construtor

        public clsXMLNFeBatch(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        #endregion

        #region Métodos

        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varXmlDocument = pOptions.ParXmlObject;
                // Obtém a lista de documentos
                XmlNodeList varXmlDetList = varXmlDocument.GetElementsByTagName("NFeLog");

                // Results of every NFeLog group are merged; an error in one group does not stop
                // the groups after it.
                if (varXmlDetList != null && varXmlDetList.Count > 0)
                {
                    foreach (XmlElement varXmlElementChild in varXmlDetList)
                    {
                        clsReturn varclsReturnObj = await funcSaveXmlObjItemAsync(pOptions, varXmlElementChild.ChildNodes, "NFe");
                        varclsReturnFunc.AddRange(varclsReturnObj);
                    }
                    return varclsReturnFunc;
                }

                #region Indica a estrutura do GOVERNO (carga ou "NFE ESTA NA LISTA!!!!" (Base DownLoad de NF-e ))

                // Reached only when the document has no NFeLog element, so each NFe node goes
                // through once, as one list.
                varXmlDetList = varXmlDocument.GetElementsByTagName("NFe");

                if (varXmlDetList != null && varXmlDetList.Count > 0)
                {
                    varclsReturnFunc = await funcSaveXmlObjItemAsync(pOptions, varXmlDetList, "NFe");
                    return varclsReturnFunc;
                }

                #endregion

                // Neither tag was found; the ProcType value lets the caller tell this case apart
                // from other failures.
                varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                clsMessage varclsMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, string.Empty);
                varclsReturnFunc.AddMessage(varclsMessage);
                return varclsReturnFunc;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        #endregion
    }
}
