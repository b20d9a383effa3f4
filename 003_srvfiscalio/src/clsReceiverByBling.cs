/*
 * Pulls fiscal documents from the Bling service for a channel and feeds each XML into the shared
 * file processing. funcExecuteAsync runs only for a channel of type BLING that is set up to
 * receive, and walks the channel's pointers, each carrying a document type and a date pointer. For
 * each pointer, funcGetDFeListByDFeTypeAsync steps from the stored date to today in windows, and
 * funcGetDFeListByDateAsync pages through each window, downloading every listed document by its
 * access key. The pointer is saved after each window that finishes without error, so an
 * interrupted run resumes from the last saved window. The first error at any level stops the
 * remaining work and is returned.
 */
using System;
using util.fiscal.io;
using ut=util.fiscal.io;
using data.fiscal.io;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using NLog;

namespace srv.fiscal.io {
    public class clsReceiverByBling : clsAbsInterface, intInterfaceType {
        /// <summary>
        /// One client and one pointer store per receiver, reused for every list call, item download
        /// and pointer update.
        /// </summary>
        private clsBlingService _clsBlingClient             = new clsBlingService();
        private clsDataChannelPointer _clsDataChannelPointer= new data.fiscal.io.clsDataChannelPointer();

        public clsReceiverByBling(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            varclsConfig  = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer  = pclsTracer;
        }

        /// <summary>
        /// Returns an empty result, with only a trace entry, when the channel is not of type BLING
        /// or not set up to receive, so such a channel is skipped rather than reported. The closing
        /// trace in finally is written on every path, including these early returns.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc  = new clsReturn();
            try
            {
                string varclsFilial = pclsTaskAction.Filial;

                if(!varclsChannel.TypeInt.IsEqual("BLING")) {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Bling", "-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                if(!varclsChannel.Proposal.IsEqual("RECEIV")) {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Bling", "-> Configuração de Entrada incompleta ------------------------ ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Bling", "-> Inicio ---------------------------------------------------", "funcExecuteAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Bling", "-> Obtendo Tipos de Documentos para Busca ------------------------------", "funcExecuteAsync");

                // Pointers are handled in turn. The first one that ends with an error copies its
                // messages in and stops the loop, so the pointers after it wait for the next run.
                List<ChannelPointer> varclsChannelPointerList = await _clsDataChannelPointer.funcGetListByChannelAsync(varclsChannel.ID);
                foreach (var varClschannelPointer in varclsChannelPointerList)
                {
                    clsReturn varclsRetItem = await funcGetDFeListByDFeTypeAsync(varClschannelPointer);
                    if(varclsRetItem.HasError) {
                        varclsReturnFunc.AddRange(varclsRetItem);
                        break;
                    }
                }
            }
            catch(Exception ex) {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Bling", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string varMessage = "Erro na Integração via Bling. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage,ex));
            }
            finally {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Bling", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            
            return varclsReturnFunc;
        }

        /// <summary>
        /// Walks the dates for one document type from its stored pointer up to today, one window at
        /// a time, saving progress after each window.
        /// </summary>
        private async Task<clsReturn> funcGetDFeListByDFeTypeAsync(ChannelPointer pclsModel)
        {
            clsReturn varclsReturnFunc      = new clsReturn();
            try {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Bling", "-> Obtendo Documentos do Tipo : " + pclsModel.DFeType + " ------------------------------", "funcGetDFeListByDFeTypeAsync");
                // An empty pointer starts at today; the new value is kept only in memory until a
                // window succeeds and the pointer is written.
                if(pclsModel.DFePointer.IsEmpty()) {
                    pclsModel.DFePointer = DateTime.Now.ToString("yyyy.MM.dd");
                }

                // The limit is built from today's date in the same yyyy.MM.dd form the pointer
                // uses, so both ends go through the same conversion.
                DateTime varBeginDate   = clsFunction.funcGetDate(pclsModel.DFePointer);
                DateTime varLimitDate   = clsFunction.funcGetDate(DateTime.Now.ToString("yyyy.MM.dd"));

                bool varExitLoopDate    = false;
                while (!varExitLoopDate) 
                {    
                    // Windows end seven days after they start, clamped to today. With the pointer
                    // ten days before today, the first window runs from day 0 to day 7 and the
                    // pointer is saved as day 7. The next window starts on day 8 and is clamped to
                    // end on day 10 (today), and the pointer is saved as day 10. The following
                    // start, day 11, is past today, so the loop ends. A pointer already at today
                    // gives a single one-day window.
                    DateTime varEndOfDate = varBeginDate.AddDays(7);
                    if(varEndOfDate > varLimitDate) {
                        varEndOfDate = varLimitDate;
                    }

                    if((varBeginDate > varLimitDate))
                    {
                        varExitLoopDate = true;
                        break;
                    }

                    if((varEndOfDate > varLimitDate))
                    {
                        varExitLoopDate = true;
                        break;
                    }

                    // Filter dates use the dashed yyyy-MM-dd form passed to the Bling client,
                    // unlike the dotted form stored in the pointer.
                    string varFilterBegin   = varBeginDate.ToString("yyyy-MM-dd");
                    string varFilterEnd     = varEndOfDate.ToString("yyyy-MM-dd");
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Bling", "-> Obtendo documentos entre " + varFilterBegin + " -> " + varFilterEnd, "funcGetDFeListByDFeTypeAsync");

                    // A failed window keeps its messages and stops before the pointer moves, so
                    // the next run asks for the same window again.
                    clsReturn varclsRetItem = await funcGetDFeListByDateAsync(pclsModel, varFilterBegin, varFilterEnd);
                    if(varclsRetItem.HasError) {
                        varclsReturnFunc.AddRange(varclsRetItem);
                        break;
                    }

                    // Proximo lote de data para consulta
                    varBeginDate = varEndOfDate.AddDays(1);

                    // Atualiza o ponteiro dos documentos do tipo para continuar na próxima rodada
                    pclsModel.DFePointer = varEndOfDate.ToString("yyyy.MM.dd");
                    // The pointer stores the end of the finished window, not the next start. The
                    // next run therefore begins on that last day and asks for it once more, while
                    // this run moves on from the day after.
                    await _clsDataChannelPointer.funcUpdateAsync( pclsModel);

                    // verifica se o ponteiro varBeginDate deve encerrar
                    if((varBeginDate > varLimitDate))
                    {
                        varExitLoopDate = true;
                        break;
                    }
                }
            }
            catch(Exception ex) {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Bling", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcGetDFeListByDFeTypeAsync");
                string varMessage = "Erro na Integração via Bling. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage,ex));
            }
            finally {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Bling", "-> Fim ------------------------------------------------------- ", "funcGetDFeListByDFeTypeAsync");
            }
            
            return varclsReturnFunc;
        }
        
        /// <summary>
        /// Requests pages of the document list for one window, starting at page 1, until a page
        /// comes back null, without data or empty. Each listed item is downloaded by its access key
        /// and its bytes are processed as an XML file; an error from any call stops the paging.
        /// </summary>
        private async Task<clsReturn> funcGetDFeListByDateAsync(ChannelPointer pclsChannelPointer, string pBeginDate, string pEndOfDate)
        {
            clsReturn varclsReturnFunc      = new clsReturn();
            try {
                bool varExitLoopPage        = false;
                int varPageNum              = 1; 
                while (!varExitLoopPage) 
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Bling", $"-> Obtendo documentos : Pagina : {(varPageNum)}", "funcGetDFeListByDateAsync");

                    // A failed list call copies its messages and leaves the loop, so the window
                    // ends with an error.
                    clsReturn varclsRetGetList = await _clsBlingClient.funcGetDocListAsync(varclsChannel, pclsChannelPointer.DFeType, pBeginDate, pEndOfDate, varPageNum);
                    if(varclsRetGetList.HasError) {
                        varclsReturnFunc.AddRange(varclsRetGetList);
                        break;
                    }

                    string varResponse      = varclsRetGetList.GetValue("Response");
                    clsSrvBlingDFeHeaderModel varclsHeaderModel = 
                        this.funcGetObject<clsSrvBlingDFeHeaderModel>(varResponse);

                    // A response that deserializes to null is treated like an empty page; an
                    // unreadable response throws and is reported as an error.
                    if(varclsHeaderModel == null)
                    {
                        varExitLoopPage     = true;
                        break;
                    }

                    if (varclsHeaderModel.data == null) 
                    {
                        varExitLoopPage     = true;
                        break;
                    }

                    // An empty data list is the normal end of paging: after the last page with
                    // items, one more request is made and it returns nothing.
                    if(varclsHeaderModel.data.Count <= 0) 
                    {
                        varExitLoopPage     = true;
                        break;
                    }

                    foreach (var varclsItem in varclsHeaderModel.data)
                    {
                        // Items are fetched one at a time in list order. A failed download breaks
                        // only this item loop, and the HasError check after it then ends the
                        // paging.
                        clsReturn varRetGetDoc = await _clsBlingClient.funcGetDoItemAsync(varclsChannel, pclsChannelPointer.DFeType, varclsItem.chaveAcesso);
                        if(varRetGetDoc.HasError) {
                            varclsReturnFunc.AddRange(varRetGetDoc);
                            break;
                        }

                        var varFileContent = varRetGetDoc.GetObject<byte[]>("Response");
                        // An item the service does not find (NOTFOUND) is skipped. Any other
                        // missing file body returns at once with an error, so the caller keeps
                        // the date pointer and the window is retried.
                        if (varFileContent == null && varRetGetDoc.funcHasNumber("NOTFOUND"))
                        {
                            continue;
                        }
                        if (varFileContent == null)
                        {
                            string varMessage = "Erro na Integração via Bling. Documento sem conteúdo: " + varclsItem.chaveAcesso;
                            varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, new Exception(varMessage)));
                            return varclsReturnFunc;
                        }

                        // The downloaded bytes are wrapped in a memory stream for the shared
                        // processing, under a name built from the item plus an .xml suffix; the
                        // stream is disposed once processing returns.
                        using (MemoryStream varclsStream = new MemoryStream(varFileContent))
                        {
                            clsReturn varclsRetItem = await funcProcessFileAsync(varclsStream, $"{varclsItem}.xml");
                            if (varclsRetItem.HasError) {
                                varclsReturnFunc.AddRange(varclsRetItem);
                                break;
                            }
                        }
                        varFileContent      = null;
                    }

                    // Errors gathered from any item are checked before the next page is requested,
                    // so one item failure ends the whole window.
                    if(varclsReturnFunc.HasError) {
                        varExitLoopPage     = true;
                        break;
                    }

                    // Passando para a próxima página se houver
                    varPageNum             += 1;
                }
            }
            catch(Exception ex) {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Bling", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcGetDFeListByDateAsync");
                string varMessage = "Erro na Integração via Bling. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage,ex));
            }
            finally {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Bling", "-> Fim ------------------------------------------------------- ", "funcGetDFeListByDateAsync");
            }
            
            return varclsReturnFunc;
        }
        
        /// <summary>
        /// Throws on malformed JSON; an empty or null body can still give default(T), so callers
        /// must check for null.
        /// </summary>
        private T funcGetObject<T>(string pObjJson)
        {
            try
            {
                if (pObjJson == null) return default(T);
                return JsonConvert.DeserializeObject<T>(pObjJson);
            }
            catch (Exception) 
            {
                throw;
            }
        }
        
    }
}
