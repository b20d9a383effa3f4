/*
 * Saves one document header built from a key and parsed data, deciding whether it is in scope,
 * new, or a replacement of the stored record. funcSaveDocKeyAsync first checks the branch scan
 * period and the branch interface, returning ProcType enOutOfEscope when either rejects the
 * document, and enXmlLoaded when an existing record should not be replaced. Otherwise it stamps
 * the load details, lets tag setting swap in a document, inserts or updates, runs analysis unless
 * reloading, requests the XML download and marks the result as outbound or inbound. The other two
 * public methods return an empty result.
 */
using System;
using data.fiscal.io;
using util.fiscal.io;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    public class clsXMLNFeDFeBot : clsAbsXmlObject, intXmlObject
    {
        #region Constructor

        /// <summary>
        /// pReload is kept in _Reload; it feeds the replacement decision, skips analysis when true,
        /// and is passed to the download task.
        /// </summary>
        public clsXMLNFeDFeBot( Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;            
        }

        #endregion

        #region Public methods ...

        public async Task<clsReturn> funcDownload(string pChave, string pFolderPath)
        {
            // Returns an empty result without downloading anything.
            return new clsReturn();
        }

        public async Task<clsReturn> funcSaveDocKeyAsync(clsDocKeyOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataDoc varclsDataDoc = new clsDataDoc();

            try
            {

                // A null document or branch returns an empty result with no ProcType.
                Document varDocHeader = pOptions.ParDocData;

                if (varDocHeader == null)
                {
                    return varclsReturnFunc;
                }

                FilialView varFilialItem = pOptions.ParFilial;

                if (varFilialItem == null)
                {
                    return varclsReturnFunc;
                }

                // The branch CNPJ is set after the event link check, so the scan period,
                // replacement and save steps all see the branch as owner.
                varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);
                varDocHeader.Filial = ((Filial)varFilialItem).CNPJ;

                // ---------------------------------------------------------------------------
                // Verificar se o documento se encontra entre o período do monitoramento da filial
                // ---------------------------------------------------------------------------

                bool varIsOnScan = await funcDFeInIsOnScanPeriodAsync(pOptions, varDocHeader);

                // Out-of-period documents still return the NSU when one is given, so the caller
                // can track it.
                if (!varIsOnScan)
                {

                    if (!clsFunction.IsEmpty(pOptions.ParNSUGov))
                    {
                        varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                    }

                    varclsReturnFunc.AddValue(new clsValue( "ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }
                
                varDocHeader.DFeSource = pOptions.ParDFeSource;
                varDocHeader.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocHeader.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                varDocHeader.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                varDocHeader.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
    
                // ParBatchNum takes priority over the channel batch; with neither, BatchNum keeps
                // its incoming value.
                if (!string.IsNullOrEmpty(pOptions.ParBatchNum))
                {
                    varDocHeader.BatchNum = pOptions.ParBatchNum;
                } 
                else if (pOptions.ParChannel != null)
                {
                    varDocHeader.BatchNum = pOptions.ParChannel.BatchNum;
                }

                // An NFe access key embeds the issuer CNPJ, so a key that contains the branch CNPJ
                // marks the document as issued by the branch.
                if (varDocHeader.Chave.Contains(varDocHeader.Filial))
                {
                    varDocHeader.Emitida = "X";
                }
                else
                {
                    varDocHeader.Emitida = string.Empty;
                }

                // ---------------------------------------------------------------------------
                // Verificando na interface da filial, se o documento poderá ser salvo ou não
                // ---------------------------------------------------------------------------

                bool varCheckInterface = await funcCheckInterfaceDocAsync(varFilialItem, pOptions.ParChannel, varDocHeader, 3);

                if (!varCheckInterface)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                Document varDocBuffer = null;
                bool varNewHeader = false;

                // Existing records are looked up by branch CNPJ and key.
                Document varDocHeaderOld = await varclsDataDoc.funcGetItemByKeyAsync(varDocHeader.Filial, varDocHeader.Chave);

                if (varDocHeaderOld == null)
                {
                    varNewHeader = true;
                }
                else
                {

                    // -----------------------------------------------------------------------------
                    // Efetuar um clone do documento já salvo para o buffer ...
                    // -----------------------------------------------------------------------------

                    varDocBuffer = varDocHeaderOld.GetClone();

                    // -----------------------------------------------------------------------------
                    // Verificando se o documento deve ser substituído na base de dados ...
                    // -----------------------------------------------------------------------------

                    bool varReplaceDoc = funcIsDocToReplace(varDocHeaderOld, varDocHeader, _Reload);

                    // The clone of the stored record taken above is kept unchanged so it can be
                    // handed to the data layer as the buffer.
                    if (!varReplaceDoc)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                        return varclsReturnFunc;
                    }

                    // Merges the stored and new headers through funcSetDocData; the merged header
                    // is what gets saved.
                    varDocHeader = funcSetDocData(varDocHeaderOld, varDocHeader, varReplaceDoc);
                }
                
                clsReturn varTraceLog = await funcTagSettingAsync(varDocHeader, pOptions.ParChannel);

                if (varTraceLog.HasError)
                {
                    varclsReturnFunc.AddRange(varTraceLog.Messages);
                }

                // Tag setting may return a replacement document under Object; its errors are added
                // to the result but do not stop the save.
                Document varDocHeaderRef = varTraceLog.GetObject<Document>("Object");

                if (varDocHeaderRef != null)
                {
                    varDocHeader = varDocHeaderRef;
                }

                // The buffer is null for a new document and the clone of the stored record
                // otherwise; it is set before the insert or update.
                varclsDataDoc.funcSetBuffer(varDocBuffer);

                if (varNewHeader)
                {
                    await varclsDataDoc.funcInsertAsync(varDocHeader);
                }
                else
                {
                    await varclsDataDoc.funcUpdateAsync(varDocHeader);
                }

                // Analysis runs only for regular loads; its errors are added without stopping the
                // download step.
                if (!_Reload)
                {
                    clsReturn varclsRetDocAn = await funcDocAnalizerAsync(varDocHeader);

                    if (varclsRetDocAn.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsRetDocAn);
                    }
                }

                clsReturn varclsRetTaskDownXML = await funcTaskDownloadXmlAsync(varFilialItem, varDocHeader, _Reload, pOptions.ParBatchNum, true);

                if (varclsRetTaskDownXML.HasError)
                {
                    varclsReturnFunc.AddRange(varclsRetTaskDownXML);
                }

                // The same key test as for Emitida decides whether the outbound or the inbound
                // counter is returned.
                if (varDocHeader.Chave.Contains(((Filial)varFilialItem).CNPJ))
                {
                    varclsReturnFunc.AddValue(new clsValue("NFeDocOut", "1"));
                } else {
                    varclsReturnFunc.AddValue(new clsValue("NFeDocInb", "1"));
                }

                // Object is returned only on request, while the NSU is echoed whenever it is
                // given.
                if (pOptions.ParRetObject)
                {
                    varclsReturnFunc.AddValue(new clsValue("Object", varDocHeader));
                }

                if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }

            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns an empty result without processing anything.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            return new clsReturn();
        }
        #endregion

    }
}
