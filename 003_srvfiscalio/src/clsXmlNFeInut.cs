/*
 * Saves the documents read from an inutilização XML. funcReadDFeInutAsync parses the input and
 * returns the Document list under "ObjectList". For each entry the stored row with the same main
 * document is looked up. If one exists it is reused, marked with Canceled = "I", and gets
 * XmlError, DtAut and DtEmi from the read entry only where those are empty. funcTagSettingAsync
 * then adjusts the row, and the row is inserted or updated with the buffer set beforehand. When
 * the row's filial is known, the file and notification steps run outside reload mode and an out or
 * inbound counter is returned.
 */
using System;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <inheritdoc />
    public class clsXMLNFeInut : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Model prefix of the counters returned (NFeDocOut/NFeDocInb); the CT-e, NFC-e and MDF-e
        /// handlers reuse this class with their own prefix.
        /// </summary>
        protected string _DocPrefix = "NFe";

        #region Construtor

        public clsXMLNFeInut(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        #endregion

        #region Métodos

        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            clsDataDoc varclsDataDoc = new clsDataDoc();

            try
            {
                // Lê as informações da inutilização
                clsReturn varclsReturnLink = await funcReadDFeInutAsync(pOptions);

                if (varclsReturnLink.HasError)
                {
                    return varclsReturnLink;
                }
                
                // A list that is not null but empty saves nothing and returns only the NSU value,
                // if one is set.
                System.Collections.Generic.List<Document> varItemObjectList = (System.Collections.Generic.List<Document>)varclsReturnLink.GetObject("ObjectList");

                // No list means the read could not tie the key to a registered filial, so a
                // warning with ProcType enWithoutLink is returned.
                if (varItemObjectList == null)
                {
                    varclsReturnFunc.AddValue(
                        new clsValue("ProcType", enProcessType.enWithoutLink));

                    clsMessage varclsMessage = new clsMessage(
                        "W", "888", "Chave não pertence a nenhuma empresa cadastrada no Monitor.", null, string.Empty);
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                foreach (Document varDocHeader in varItemObjectList)
                {
                    bool varNewHeader = true;
                    // The read entry is cloned so the fields copied from it below come from the
                    // untouched original.
                    Document varDocItem = varDocHeader.GetClone();
                    Document varDocBuffer = null;

                    // Cria verificação para saber se a chave já existe
                    Document varDocListChave = await varclsDataDoc.funcGetItemByMainDocAsync(varDocItem);

                    if (varDocListChave != null)
                    {
                        // The buffer holds the stored row as it was before these changes and is
                        // given to the data layer just before the update.
                        varDocBuffer = varDocListChave.GetClone();
                        varDocItem = varDocListChave;
                        // Only rows already stored get this flag; a new header is inserted as the
                        // read produced it.
                        varDocItem.Canceled = "I";
                        varNewHeader = false;

                        // Stored values win: each of these three fields is filled from the read
                        // entry only when the stored row has it empty.
                        if (clsFunction.IsEmpty(varDocItem.XmlError))
                        {
                            varDocItem.XmlError = varDocHeader.XmlError;
                        }

                        if (clsFunction.IsEmpty(varDocItem.DtAut))
                        {
                            varDocItem.DtAut = varDocHeader.DtAut;
                        }

                        if (clsFunction.IsEmpty(varDocItem.DtEmi))
                        {
                            varDocItem.DtEmi = varDocHeader.DtEmi;
                        }
                    }

                    // Ajustes de escrita no Banco de Dados
                    clsReturn varclsReturnFuncTemp = await funcTagSettingAsync(varDocItem, pOptions.ParChannel);

                    // Errors from the tag adjustment are kept as messages, but the document is
                    // still saved.
                    if (varclsReturnFuncTemp.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnFuncTemp.Messages);
                    }

                    Document varDocItemLocal = varclsReturnFuncTemp.GetObject<Document>("Object");

                    // When the adjustment returns an "Object", that object replaces the row that
                    // is saved.
                    if (varDocItemLocal != null)
                    {
                        varDocItem = varDocItemLocal;
                    }

                    // Salva operações do documento
                    varclsDataDoc.funcSetBuffer(varDocBuffer);

                    if (varNewHeader)
                    {
                        await varclsDataDoc.funcInsertAsync(varDocItem);
                    }
                    else
                    {
                        await varclsDataDoc.funcUpdateAsync(varDocItem);
                    }

                    // Recupera a filial e atualiza os totalizadores
                    FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(varDocItem.Filial);

                    if (varclsFilial != null)
                    {
                        #region Salva documento por arquivo

                        // Reload runs skip writing the file and sending the notification, but
                        // still count the document.
                        if (!_Reload)
                        {
                            await funcSaveBinaryFileDocAsync(varclsFilial, pOptions.ParXmlObject, varDocItem, false);
                        }

                        #endregion
                        #region Envia e-mail de notificação do documento

                        if (!_Reload)
                        {
                            clsReturn varclsReturn = await funcTaskInterfaceDocAsync(varclsFilial, varDocItem);
                            if (varclsReturn.HasError)
                            {
                                // A failed notification adds its messages but does not stop the
                                // remaining documents.
                                varclsReturnFunc.AddRange(varclsReturn);
                            }
                        }

                        #endregion

                        // Example: with prefix "NFe", a key containing the filial's CNPJ adds
                        // NFeDocOut = "1", and any other key adds NFeDocInb = "1"; each document
                        // adds its own value.
                        if (varDocItem.Chave.Contains(varclsFilial.CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue(_DocPrefix + "DocOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue(_DocPrefix + "DocInb", "1"));
                        }

                        if (pOptions.ParRetObject)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varDocItem));
                        }

                        varDocBuffer = null;
                    }
                }

                // The NSU is added once for the whole input, after all documents have been
                // processed.
                if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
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
