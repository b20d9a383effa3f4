/*
 * Moves fiscal documents to another filial. funcTransferDocsAsync runs funcTransferDocAsync for
 * every document in the list, with at most a configured number running at once, and merges the
 * results of failing items into one clsReturn under a lock. funcTransferDocAsync loads the
 * document's XML file and its event XML files and saves each one again through its XML object with
 * pclsFilialDest as the filial. Only when nothing in that step recorded an error does it call
 * funcRemoveDocAsync, which deletes the source records and files. A document that fails anywhere
 * keeps its records and files.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.DFe
{
    /// <summary>
    /// Has no fields, and every call creates its own data-access objects, so concurrent item tasks
    /// share nothing through the instance.
    /// </summary>
    public class clsDFeManager
    {
        //---------------------------------------------------------------------
        public async Task<clsReturn> funcTransferDocsAsync(List<Document> pDocList, FilialView pclsFilialDest)
        {
            // Collects only what failing items report; a document that transfers cleanly adds
            // nothing to it.
            clsReturn varclsReturnFunc = new clsReturn();
            // Guards the AddRange below, because several item tasks can finish at the same time
            // and clsReturn is shared by all of them.
            var varObjLock = new object();
            // Read once and passed to every item, so all documents in one call use the same
            // configuration.
            var varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);

            //-> Configurar o número de taarefas em paralelo
            int varNumThreads = clsFunction.funcConvStrToInt(varclsConfig.ParallelThreads);
            // With parallelism enabled and ParallelThreads "4", four documents are processed at
            // once. A count of 0 or below, or parallelism turned off, gives 1, so the items run
            // one after another.
            if (!varclsConfig.IsParallel() || varNumThreads <= 0)
            { varNumThreads = 1; }

            // Select starts a task for every document straight away; the semaphore makes each one
            // wait here until a slot is free, which caps the concurrent transfers at
            // varNumThreads.
            var varSemaphore = new SemaphoreSlim(varNumThreads);
            // Processar cada doc em paralelo
            await Task.WhenAll(pDocList.Select(async varObjItem =>
            {
                //-> Solicitar permissão ao semáforo
                clsReturn varclsRetItem = new clsReturn();
                // The release in finally frees the slot even when the transfer throws, so waiting
                // items are not blocked.
                try
                {
                    //-> Atualizar o contador de uso
                    await varSemaphore.WaitAsync();

                    varclsRetItem = await this.funcTransferDocAsync(varclsConfig, varObjItem, pclsFilialDest);
                }
                catch (Exception ex)
                { varclsReturnFunc.AddException(ex); }
                finally
                { varSemaphore.Release(); }

                // Only failing items are merged; a successful item's result, including its
                // "Document" value, is dropped.
                if (varclsRetItem.HasError)
                {
                    lock (varObjLock)
                    {
                        varclsReturnFunc.AddRange(varclsRetItem);
                    }
                }
                return;
            }));

            // Reached only after WhenAll has awaited every item task.
            return varclsReturnFunc;
        }

        //---------------------------------------------------------------------
        private async Task<clsReturn> funcRemoveDocAsync(Document pDocument, string pDocFile, List<string> pEvtFileList)
        {
            // Deletes the document record, then its status records, then the XML file, then each
            // event file, in that order. If a step throws, the later steps are skipped and the
            // exception is returned in the result.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //-> Remover o documento
                clsDataDoc varclsDataDoc = new clsDataDoc();
                await varclsDataDoc.funcDeleteAsync(pDocument);
                //-> Remover o status
                clsDataDocStatus varclsDataDocStatus = new clsDataDocStatus();
                await varclsDataDocStatus.funcDeleteByDocAsync(pDocument);

                //-> Remover o XML da NF-e
                File.Delete(pDocFile);

                //-> Removendo os arquivos d eventos
                foreach (var varclsItem in pEvtFileList)
                { File.Delete(varclsItem); }
            }
            catch (Exception ex)
            { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        //---------------------------------------------------------------------
        private async Task<clsReturn> funcTransferDocAsync(Configuration pclsConfig, Document pDocument, FilialView pclsFilialDest)
        {
            // Gathers errors from the document save and from every event save; it is checked at
            // the end to decide whether the source is removed.
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataFilial varclsDataFilial = new clsDataFilial();
            clsXmlFactory varXMLFactory = new clsXmlFactory();
            var varclsDataEvent = new clsDataEvent();

            // Reused for each event file inside the loop; the document's own path is kept in
            // varDocFileName first, so the right file is deleted at removal.
            var varFileName = string.Empty;
            try
            {
                //-> Obter a filial responsável pelo documento.
                var varclsFilial = await varclsDataFilial.funcGetItemByKeyAsync(pDocument.Filial, false);

                //-> Obter o nome do arquivo
                varFileName = await varXMLFactory.funcGetDocClass(pclsConfig, pDocument.Model, true).funcGetBinaryFileAsync(varclsFilial, pDocument.Chave, pDocument, "XML");
                var varDocFileName = varFileName;
                // With no XML file the document is not saved to the destination, and an error is
                // recorded so it is not removed below.
                if (File.Exists(varFileName))
                {
                    //-> Carregar o arquivo
                    var varXmlDocument = clsXmlHandler.funcGetFile(varFileName);

                    //-> Recuperar Objeto
                    var varXmlObject = await varXMLFactory.funcGetClassAsync(pclsConfig, varXmlDocument, false);

                    // Points the save at the destination filial and carries the NSU, DFe source
                    // and batch number over from the source document.
                    var varclsOpcao = new clsXmlObjOption()
                    {
                        ParFilial = pclsFilialDest,
                        ParXmlObject = varXmlDocument,
                        ParNSUGov = pDocument.NSUGov,
                        ParXmlJurVal = true,
                        ParDFeSource = pDocument.DFeSource,
                        ParBatchNum = pDocument.BatchNum
                    };

                    // A failed save is recorded but does not stop the event loop; it blocks the
                    // removal at the end.
                    var varclsRetObj = await varXmlObject.funcSaveXmlObjAsync(varclsOpcao);
                    if (varclsRetObj.HasError)
                    { varclsReturnFunc.AddRange(varclsRetObj); }
                }
                else
                { varclsReturnFunc.AddException(new FileNotFoundException("XML file not found", varFileName)); }
                
                //-> Localizar os eventos do documento
                var varXmlObjectEvt = varXMLFactory.funcGetEventClass(pclsConfig, pDocument.Model, true);
                // Events skipped by the tpEvento test below are neither saved nor put on the
                // removal list, so their files stay on disk.
                var varListEvent = await varclsDataEvent.funcGetListByDocAsync(pDocument);

                var varEvtFileList = new List<string>();
                // Event key is Chave, tpEvento and nSeqEvento joined by "-", for example Chave
                // "ABC", tpEvento "X" and nSeqEvento 1 give "ABC-X-1".
                foreach (var varclsItem in varListEvent)
                {
                    //-> descartar eventos 1.0
                    if (varclsItem.tpEvento.Equals("959595") || varclsItem.tpEvento.Equals("858585") || varclsItem.tpEvento.Equals("757575"))
                    { continue; }

                    //-> Obter o nome do arquivo
                    var varKeyAPI = varclsItem.Chave + "-" + varclsItem.tpEvento + "-" + varclsItem.nSeqEvento;
                    varFileName = await varXmlObjectEvt.funcGetBinaryFileAsync(varclsFilial, varKeyAPI, pDocument, "XML");
                    // A missing event file is skipped without an error, unlike a missing document
                    // file, so it does not stop the removal.
                    if (File.Exists(varFileName))
                    {
                        //-> Carregar o arquivo
                        var varXmlDocument = clsXmlHandler.funcGetFile(varFileName);

                        //-> Recuperar Objeto
                        var varXmlObject = await varXMLFactory.funcGetClassAsync(pclsConfig, varXmlDocument, false);

                        var varclsOpcao = new clsXmlObjOption()
                        {
                            ParFilial = pclsFilialDest,
                            ParXmlObject = varXmlDocument,
                            ParNSUGov = pDocument.NSUGov,
                            ParXmlJurVal = true,
                            ParDFeSource = pDocument.DFeSource,
                            ParBatchNum = pDocument.BatchNum
                        };

                        var varclsRetObj = await varXmlObject.funcSaveXmlObjAsync(varclsOpcao);
                        if (varclsRetObj.HasError)
                        { varclsReturnFunc.AddRange(varclsRetObj); }

                        //-> Inserir na lista de remoção
                        varEvtFileList.Add(varFileName);
                    }
                }

                // Any recorded error leaves the document, its status and all files in place. The
                // removal result replaces the save result, so non-error messages from the saves
                // are not returned.
                if (!varclsReturnFunc.HasError)
                {
                    //-> remover o documento e seus eventos
                    varclsReturnFunc = await this.funcRemoveDocAsync(pDocument, varDocFileName, varEvtFileList);

                    //-> Retornar o documento transferido
                    varclsReturnFunc.AddValue(new clsValue("Document", pDocument));
                }
            }
            catch (Exception ex)
            {
                // An exception at any step (filial lookup, file load, event lookup) ends the
                // transfer with nothing removed.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
    }
}
