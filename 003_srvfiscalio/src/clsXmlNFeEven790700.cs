/*
 * Stores the item lines of an event, taken from the XML's itensAverbados elements, then starts
 * follow-up work for the documents that share the event key. funcSaveXmlObjAsync copies key, type
 * and sequence from the already-saved Event into one Event790700 per item and writes each one. It
 * then runs a balance, schedules a SEFAZ download and schedules a Comex query through
 * clsComexAverbService. Each of those three calls runs even when an earlier one reported errors,
 * and all their errors are gathered in the returned clsReturn.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using System.Xml;
using srv.fiscal.io.Siscomex;

namespace srv.fiscal.io
{
    public class clsXMLNFeEven790700 : clsAbsXmlObject
    {
        #region "Service Objects"
        private clsComexAverbService _clsComexService = new clsComexAverbService();
        #endregion "Service Objects"
        /// <summary>
        /// pBatchNum is passed to both scheduling calls. An exception outside the per-item write is
        /// caught and added to the result; items already written stay stored.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(Event pEvent, XmlDocument pXmlDocument, string pBatchNum)
        {
            #region " Declarações Iniciais "
            clsReturn varclsReturnFunc = new clsReturn();
            string varData = string.Empty;
            #endregion " Declarações Iniciais "
            #region " Executando uma Carga Somente do Cabeçalho "
            clsDataEvent790700 varclsDataEvent = new clsDataEvent790700();
            try
            {
                List<Event790700> varEvtList = new List<Event790700>();
                XmlNodeList varXmlNodeList = pXmlDocument.GetElementsByTagName("itensAverbados");
                if (varXmlNodeList == null)
                {
                    return varclsReturnFunc;
                }
                foreach (XmlNode varXmlNode in varXmlNodeList)
                {
                    Event790700 varEvent790700 = new Event790700();
                    varEvent790700.Chave = pEvent.Chave;
                    varEvent790700.tpEvento = pEvent.tpEvento;
                    varEvent790700.nSeqEvento = pEvent.nSeqEvento;
                    varEvent790700.nDue = funcGetNodeValue(varXmlNode, "nDue");
                    varEvent790700.nItem = funcGetNodeValue(varXmlNode, "nItem");
                    // Item numbers are left-padded with zeros to three characters, so "7" becomes
                    // "007". Longer values are unchanged, and a missing nItem becomes "000".
                    varEvent790700.nItem = varEvent790700.nItem.PadLeft(3, '0');
                    varEvent790700.nItemDue = funcGetNodeValue(varXmlNode, "nItemDue");
                    varData = funcGetNodeValue(varXmlNode, "qItem");
                    varEvent790700.qItem = _clsHelper.funcGetValor(varData);
                    varData = funcGetNodeValue(varXmlNode, "dhEmbarque");
                    varEvent790700.dtEmbarque = _clsHelper.funcGetData(varData);
                    varEvent790700.hrEmbarque = _clsHelper.funcGetHora(varData);
                    varData = funcGetNodeValue(varXmlNode, "dhAverbacao");
                    varEvent790700.dtAverbacao = _clsHelper.funcGetData(varData);
                    varEvent790700.hrAverbacao = _clsHelper.funcGetHora(varData);
                    varEvent790700.motAlteracao = funcGetNodeValue(varXmlNode, "motAlteracao");
                    // An insert is tried first, and any exception, not only a duplicate key, falls
                    // back to an update of the same item.
                    try
                    {
                        await varclsDataEvent.funcInsertAsync(varEvent790700);
                    }
                    catch
                    {
                        await varclsDataEvent.funcUpdateAsync(varEvent790700);
                    }
                    varEvtList.Add(varEvent790700);
                }
                // The three service calls work on all stored documents with the event key; the
                // query scheduling also receives the item list built above.
                List<Document> varDocList = await funcGetDocListAsync(pEvent.Chave);
                //Efetua o Balanço da NFe
                clsReturn varReturh01 = await _clsComexService.funcDoBalanceAsync(varDocList, false);
                if (varReturh01.HasError)
                {
                    varclsReturnFunc.AddRange(varReturh01);
                }
                clsReturn varReturh02 = await _clsComexService.funcScheduleTaskToDownNFeOnSefazAsync(varDocList, pBatchNum);
                if (varReturh02.HasError)
                {
                    varclsReturnFunc.AddRange(varReturh02);
                }
                clsReturn varReturh03 = await _clsComexService.funcScheduleTaskToQueryDueOnComexAsync(varDocList, varEvtList, pBatchNum);
                if (varReturh03.HasError)
                {
                    varclsReturnFunc.AddRange(varReturh03);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            #endregion " Executando uma Carga Somente do Cabeçalho "
            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns the text of the first child element with the given name. When the element is
        /// absent, the indexer yields null, and the resulting exception is caught and turned into
        /// an empty string.
        /// </summary>
        private string funcGetNodeValue(XmlNode pXmlNode, string pValueStr)
        {
            string varValueStr = string.Empty;
            try
            {
                varValueStr = pXmlNode[pValueStr].InnerText;
            }
            catch
            {
                varValueStr = string.Empty;
            }
            return varValueStr;
        }
    }
}
