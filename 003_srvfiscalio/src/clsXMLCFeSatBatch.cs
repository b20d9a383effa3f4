/*
 * Saves a batch XML of CFe-SAT documents by splitting it into single documents and saving each
 * through the handler class that clsXmlFactory picks for it. Each CFe element, or each CFeCanc
 * element when no CFe exists, is re-parsed into its own XmlDocument. That document is saved using
 * a clone of the caller's options whose ParXmlObject is replaced. Values from every saved document
 * are gathered into one result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using System.Xml;
using data.fiscal.io;

using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsXMLCFeSatBatch : clsAbsXmlObject, intXmlObject
    {
        public clsXMLCFeSatBatch(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsXmlFactory varclsFactory = new clsXmlFactory();

            try
            {
                XmlDocument varclsXmlDocument = pOptions.ParXmlObject;

                //CFe
                XmlNodeList varclsNodeList = varclsXmlDocument.GetElementsByTagName("CFe");

                if (varclsNodeList == null)
                {
                    //Caso não exista CFe, busca pelo CFeCanc
                    varclsNodeList = varclsXmlDocument.GetElementsByTagName("CFeCanc");

                }
                else if (varclsNodeList.Count <= 0)
                {
                    //Caso não exista CFe, busca pelo CFeCanc
                    varclsNodeList = varclsXmlDocument.GetElementsByTagName("CFeCanc");
                }

                //Caso não exista nenhum dos dois, a consulta chegou ao fim
                if (varclsNodeList == null) { return varclsReturnFunc; }

                foreach (XmlElement varclsNode in varclsNodeList.OfType<XmlElement>())
                {
                    XmlDocument varXmlDocument = clsXmlHandler.funcGetStr(varclsNode.OuterXml);

                    intXmlObject varclsXml = await varclsFactory.funcGetClassAsync(_clsConfig, varXmlDocument, _Reload);

                    //Retorna caso não exista a classe
                    if (varclsXml == null) return varclsReturnFunc;

                    // ParXmlObject is set on a clone, not on pOptions, so the caller's options
                    // keep the batch document.
                    clsXmlObjOption varOptions = pOptions.GetClone();
                    varOptions.ParXmlObject = varXmlDocument;

                    clsReturn varclsReturn = await varclsXml.funcSaveXmlObjAsync(varOptions);
                    // The first failing document's result is returned as it is, dropping the
                    // values already gathered in varclsReturnFunc.
                    if (varclsReturn.HasError) { return varclsReturn; }

                    //Atualiza a quantidade de documentos nos lotes
                    varclsReturnFunc.Values.AddRange(varclsReturn.Values);
                }

            }catch (Exception ex)
            {
                // Exceptions from parsing or saving are recorded, not rethrown. Values gathered
                // before the exception stay in the result.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
    }
}
