/*
 * Validates fiscal documents against their XML by running a fixed sequence of rule objects, and in
 * batch mode writes a document back only when its XML error text has changed. funcExecuteAsync
 * loads the configuration once, then for each document downloads and parses its XML and calls
 * funcExecute. funcExecute clears XmlError, runs the rules in list order until the combined result
 * reports an error, then copies the first non-empty "ERROR" value into XmlError. A failure on one
 * document is recorded as a message and the batch goes on.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsValidatorService : clsAbsValidator
    {
        /// <summary>
        /// The order of this list is the order funcExecute applies the rules; an error from an
        /// earlier rule keeps the later ones from running.
        /// </summary>
        private List<intValidator> _RulesList = new List<intValidator>();

        #region CONSTRUCTOR

        public clsValidatorService()
        {
            _RulesList.Add(new clsCheckProtocol());
            _RulesList.Add(new clsCheckSignature());
            _RulesList.Add(new clsCheckIssuerSign());
        }

        #endregion CONSTRUCTOR

        #region METHODS

        public clsReturn funcExecute(Document pclsDocument, XmlDocument pXmlDoc)
        {
            var rReturn = new clsReturn();
            try
            {
                // Null input returns a result with no messages and no "Document" value, so the
                // caller cannot tell it from success except by that missing value.
                if (pclsDocument == null)
                {
                    return rReturn;
                }

                if (pXmlDoc == null)
                {
                    return rReturn;
                }

                // Cleared before the rules run, so a document that now passes ends with an empty
                // XmlError, which the batch method sees as a change from a stored error.
                pclsDocument.XmlError = string.Empty;

                foreach (var intItem in _RulesList)
                {
                    var ret2 = intItem.funcExecute(pclsDocument, pXmlDoc);
                    rReturn.AddRange(ret2.Messages);
                    rReturn.AddRange(ret2.Values);
                    if (rReturn.HasError)
                    {
                        break;
                    }
                }

                // On a rule error XmlError stays empty and no "Document" value is added.
                if (rReturn.HasError)
                {
                    return rReturn;
                }

                var varclsDataDoc = new clsDataDoc();
                foreach (clsValue varValueItem in rReturn.Values)
                {
                    // Empty "ERROR" values are passed over; values ERROR="", ERROR="X", ERROR="Y"
                    // give XmlError "X".
                    if (varValueItem.Name.Equals("ERROR"))
                    {
                        var vrErro = clsFunction.funcGetValue(varValueItem.Value, "");
                        if (!string.IsNullOrEmpty(vrErro))
                        {
                            pclsDocument.XmlError = vrErro;
                            break;
                        }
                    }
                }

                rReturn.AddValue(new clsValue("Document", pclsDocument));
            }
            catch (Exception ex)
            {
                // Exceptions become an error message with code 9999 instead of propagating.
                rReturn.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }
            return rReturn;
        }

        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturn = new clsReturn();
            clsDataFilial varclsDataFilial = new clsDataFilial();
            clsXmlFactory varXMLFactory = new clsXmlFactory();
            clsDataDoc varclsDataDoc = new clsDataDoc();
            try
            {
                clsDataConfig varclsConfigData = new clsDataConfig();
                // Read once and shared by every document when choosing the XML handler for its
                // model.
                Configuration varclsConfig = await varclsConfigData.funcGetItemByKeyAsync("", true);
                foreach (Document varDocItem in pDocList)
                {
                    try
                    {
                        // Skipped documents here and in the checks below leave no message in the
                        // result.
                        if(string.IsNullOrEmpty(varDocItem.HasXml))
                        {
                            continue;
                        }

                        FilialView varclsFilialView = await varclsDataFilial.funcGetItemByKeyAsync(varDocItem.Filial, false);
                        intXmlObject varXmlObject = varXMLFactory.funcGetDocClass(varclsConfig, varDocItem.Model, true);
                        if (varXmlObject == null)
                        {
                            continue;
                        }
                        // Faz o Download do Xml
                        string varXmlFullPath = await varXmlObject.funcGetBinaryFileAsync(varclsFilialView, varDocItem.Chave, varDocItem, "XML");
                        // The download yields a local path, and the file must exist on disk before
                        // it is parsed.
                        if (System.IO.File.Exists(varXmlFullPath) == false)
                        {
                            continue;
                        }
                        System.Xml.XmlDocument varXmlDoc = clsXmlHandler.funcGetFile(varXmlFullPath);
                        if (varXmlDoc == null)
                        {
                            continue;
                        }

                        //Faz a critica dos campos
                        // funcExecute changes varDocItem itself, so the stored value is read before it.
                        string varXMLErrorOld = clsFunction.funcGetValue(varDocItem.XmlError, "");
                        clsReturn varRetVld = funcExecute(varDocItem, varXmlDoc);
                        if(varRetVld.HasError)
                        {
                            // Validation errors are collected but the document is not saved, so
                            // its stored XmlError stays as it was.
                            varclsReturn.AddRange(varRetVld.Messages);
                            continue;
                        }

                        Document varDocumentRet = new Document();
                        try
                        {
                            // Falls back to the input item when the "Document" value cannot be
                            // read or is null.
                            varDocumentRet = (Document)varRetVld.GetObject("Document");
                        }
                        catch
                        {
                            varDocumentRet = varDocItem;
                        }

                        if (varDocumentRet == null)
                        {
                            varDocumentRet = varDocItem;
                        }

                        string varXMLErrorFR = clsFunction.funcGetValue(varDocumentRet.XmlError, "");
                        // Stored "X" and new "X" skip the update; stored "X" and new "" save the
                        // document and clear the error.
                        if(varXMLErrorOld.Equals(varXMLErrorFR))
                        {
                            continue;
                        }

                        //Atualiza o Banco de Dados
                        await varclsDataDoc.funcUpdateAsync(varDocumentRet);
                    }
                    catch (Exception ex)
                    {
                        // Catching per document lets the loop go on to the next one.
                        varclsReturn.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the configuration cannot be loaded, which ends the whole batch.
                varclsReturn.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturn;
        }

        #endregion METHODS
    }
}
