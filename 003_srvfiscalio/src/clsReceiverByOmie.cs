/*
 * Pulls fiscal documents from the Omie service for one channel and feeds each returned XML to the
 * inherited file processor. funcExecuteAsync checks for an OMIE channel with proposal RECEIV, then
 * goes through the channel's pointer rows one document type at a time.
 * funcGetDFeListByDFeTypeAsync cuts the span from each stored pointer date up to today into
 * windows of up to eight days, and saves the pointer after every window that succeeds.
 * funcGetDFeListByDateAsync pages through the service reply for one window, decodes each document
 * and processes it as its own XML file. Exceptions at every level become an E/9999 message, and
 * any error halts the rest of the run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using plugin.fiscal.io;
using util.fiscal.io;
using data.fiscal.io;
using System.Windows.Forms;
using NLog.Fluent;
using System.Text;
using System.IO;

namespace srv.fiscal.io
{
    /// <summary>
    /// The config, channel and tracer members set in the constructor are inherited and read by
    /// every method below, as is funcProcessFileAsync.
    /// </summary>
    public class clsReceiverByOmie : clsAbsInterface, intInterfaceType
    {
        #region private
        /// <summary>
        /// One client per receiver instance. It is used both to request pages and to decode each
        /// document's XML content.
        /// </summary>
        private clsOmieService _clsOmieClient = new clsOmieService();
        /// <summary>
        /// Reads the channel's pointer rows and writes back each pointer date after a window
        /// succeeds.
        /// </summary>
        private clsDataChannelPointer _clsDataChannelPointer = new clsDataChannelPointer();
        #endregion private

        #region constructor
        /// <summary>
        /// Only stores the three arguments. No request is made until funcExecuteAsync runs.
        /// </summary>
        public clsReceiverByOmie(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            varclsConfig = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer = pclsTracer;
        }
        #endregion constructor

        #region public
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varFilial = pclsTaskAction.Filial;
                //----------------------------------------------------------------------
                if (!clsFunction.IsEqual(varclsChannel.TypeInt, "OMIE"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Omie", "-> Inativa --------------------------------------------------- ");
                    return varclsReturnFunc;
                }
                //----------------------------------------------------------------------
                if (!clsFunction.IsEqual(varclsChannel.Proposal, "RECEIV"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Omie", "-> Configuração de Entrada incompleta ------------------------ ");
                    return varclsReturnFunc;
                }
                //----------------------------------------------------------------------
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Omie", "-> Inicio ---------------------------------------------------");
                //--------------------------------------------------------------------
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Omie", "-> Obtendo Tipos de Documentos para Busca ------------------------------");

                // One row per document type. Each row holds the type sent to Omie and the date
                // pointer for that type.
                var varListType = await _clsDataChannelPointer.funcGetListByChannelAsync(varclsChannel.ID);

                //--------------------------------------------------------------------
                foreach (var varItemType in varListType)
                {
                    var varReturnListDFe = await funcGetDFeListByDFeTypeAsync(varItemType);
                    if (varReturnListDFe.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturnListDFe);
                        break;
                    }

                }
                //-------------------------------------------------------------------
            }
            catch (Exception ex)
            {
                // Any exception is logged with its stack trace and returned as message E/9999
                // instead of being thrown.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Omie", "-> Erro " + ex.Message + " - " + ex.StackTrace);
                string varMensagemRetorno = "Erro na Integração via Omie. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMensagemRetorno, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Omie", "-> Fim ------------------------------------------------------- ");
            }

            return varclsReturnFunc;
        }
        #endregion public

        #region private
        /// <summary>
        /// Uses the same windowing as the Mercado Livre receiver, but each window runs from begin
        /// to begin plus seven days. Example with today as D and a pointer of D-10: it queries
        /// D-10..D-3 and saves D-3. It then queries D-2..D after clamping, saves D, and stops at
        /// D+1.
        /// </summary>
        private async Task<clsReturn> funcGetDFeListByDFeTypeAsync(ChannelPointer pclsModel)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //-------------------------------------------------------------------
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Omie", "-> Obtendo Documentos do Tipo : " + pclsModel.DFeType + " ------------------------------");

                //-------------------------------------------------------------------
                if (clsFunction.IsEmpty(pclsModel.DFePointer))
                {
                    // With no pointer yet, the search starts today, giving a single window from
                    // today to today.
                    pclsModel.DFePointer = DateTime.Now.ToString("yyyy.MM.dd");
                }

                DateTime varBeginDate = clsFunction.funcGetDate(pclsModel.DFePointer);
                // Today passes through the same date-only string and parser as the pointer, so
                // both are compared on the same footing.
                DateTime varLimitDate = clsFunction.funcGetDate(DateTime.Now.ToString("yyyy.MM.dd"));

                //-------------------------------------------------------------------
                bool varExitLoopDate = false;
                while (varExitLoopDate != true)
                {
                    //---------------------------------------------------------------
                    DateTime varEndOfDate = varBeginDate.AddDays(7);
                    // Clamping keeps the last window from reaching past today.
                    if (varEndOfDate > varLimitDate)
                    {
                        varEndOfDate = varLimitDate;
                    }

                    //---------------------------------------------------------------
                    //Se a Data inicial for maior que a data de Hoje não pesquisa
                    if (varBeginDate > varLimitDate)
                    {
                        // A pointer already later than today ends this type without any request.
                        varExitLoopDate = true;
                        break;
                    }
                    //---------------------------------------------------------------
                    //Se a Data Final for maior que a data de Hoje não pesquisa
                    if (varEndOfDate > varLimitDate)
                    {
                        varExitLoopDate = true;
                        break;
                    }

                    //---------------------------------------------------------------
                    string varDateFrom = varBeginDate.ToString("dd/MM/yyyy");
                    // The service receives dd/MM/yyyy strings. In .NET custom formats the slash is
                    // replaced by the current culture's date separator.
                    string varDateTo = varEndOfDate.ToString("dd/MM/yyyy");

                    //---------------------------------------------------------------
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Omie", "-> Obtendo documentos entre " + varDateFrom + " -> " + varDateTo);

                    //---------------------------------------------------------------
                    var varReturn = await funcGetDFeListByDateAsync(pclsModel, varDateFrom, varDateTo);
                    // On a failed window the pointer stays where it was, so the next run requests
                    // this window again.
                    if (varReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturn);
                        break;
                    }

                    //---------------------------------------------------------------
                    varBeginDate = varEndOfDate.AddDays(1);
                    pclsModel.DFePointer = varEndOfDate.ToString("yyyy.MM.dd");

                    // Saved after each successful window, so completed windows are kept even if a
                    // later one fails or throws.
                    await _clsDataChannelPointer.funcUpdateAsync(pclsModel);

                    //---------------------------------------------------------------
                    if (varBeginDate > varLimitDate)
                    {
                        //---------------------------------------------------------------
                        varExitLoopDate = true;
                        // Ends once the next begin has passed today.
                        break;
                    }

                    //---------------------------------------------------------------
                }
                //-------------------------------------------------------------------
            }
            catch (Exception ex)
            {
                // Exceptions here, including a failed pointer update, become an E/9999 message
                // that stops the remaining types in the caller.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Omie", "-> Erro " + ex.Message + " - " + ex.StackTrace);
                string varMensagemRetorno = "Erro na Integração via Omie. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMensagemRetorno, ex, ""));
            }
            finally
            {
                // Each level logs its own end line, so one window produces several end entries.
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Omie", "-> Fim ------------------------------------------------------- ");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Requests one window page by page, starting at page 1. It processes every document on a
        /// page before asking for the next page.
        /// </summary>
        private async Task<clsReturn> funcGetDFeListByDateAsync(ChannelPointer pclsChannelPointer, string pBeginDate, string pEndOfDate)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            
            try
            {
                bool varExitLoopPage = false;
                int varPageNum = 1;
                
                //-------------------------------------------------------------
                while (varExitLoopPage != true)
                {
                    //---------------------------------------------------------------
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Omie", string.Format("-> Obtendo documentos : Pagina : {0}", varPageNum));

                    //---------------------------------------------------------------
                    var varReturnFunc = await _clsOmieClient.funcGetDocListAsync(varclsChannel, pclsChannelPointer.DFeType, pBeginDate, pEndOfDate, varPageNum);
                    if (varReturnFunc.HasError)
                    {
                        // A failed page copies its messages and ends paging. Documents from
                        // earlier pages have already been handed to the file processor.
                        varclsReturnFunc.AddRange(varReturnFunc);
                        break;
                    }

                    //---------------------------------------------------------------
                    var varBodyJson = varReturnFunc.GetValue("Response");

                    //-------------------------------------------------------------
                    //Deserializa o Documento
                    var varObjHeaderModel = funcGetObject<clsOmieGetDFeListHeaderModel>(varBodyJson);
                    // This check and the four after it end paging without adding an error. A
                    // missing header, a missing document list, or a zero or negative total, record
                    // count or page count each mean there is nothing more to read.
                    if (varObjHeaderModel == null)
                    {
                        varExitLoopPage = true;
                        break;
                    }
                    if (varObjHeaderModel.documentosEncontrados == null)
                    {
                        varExitLoopPage = true;
                        break;
                    }
                    //-------------------------------------------------------------
                    if (varObjHeaderModel.nTotRegistros <= 0)
                    {
                        varExitLoopPage = true;
                        break;
                    }
                    //-------------------------------------------------------------
                    if (varObjHeaderModel.nRegistros <= 0)
                    {
                        varExitLoopPage = true;
                        break;
                    }
                    //----------------------------------------------------------
                    if (varObjHeaderModel.nTotPaginas <= 0)
                    {
                        varExitLoopPage = true;
                        break;
                    }

                    //---------------------------------------------------------------------
                    foreach (var varDocItem in varObjHeaderModel.documentosEncontrados)
                    {
                        // The cXml field is decoded by the service, encoded as UTF-8 bytes and
                        // handed to the file processor as a file named after nChave with an .xml
                        // extension.
                        var varDecodedContent = _clsOmieClient.funcDecodeXml(varDocItem.cXml);
                        var bytes = Encoding.UTF8.GetBytes(varDecodedContent);
                        using (MemoryStream varclsStream = new MemoryStream(bytes))
                        {
                            var varReturn = await funcProcessFileAsync(varclsStream, varDocItem.nChave + ".xml");
                            if (varReturn.HasError)
                            {
                                varclsReturnFunc.AddRange(varReturn);
                                // This break leaves only the document loop. The HasError check
                                // after the loop is what ends paging.
                                break;
                            }
                        }
                    }
                    if (varclsReturnFunc.HasError)
                    {
                        varExitLoopPage = true;
                        break;
                    }
                    //--------------------------------------------------------------
                    if (varPageNum == varObjHeaderModel.nTotPaginas)
                    {
                        varExitLoopPage = true;
                        break;
                    }
                    //---------------------------------------------------------------
                    varPageNum = varPageNum + 1;

                    //---------------------------------------------------------------
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including a JSON parse failure, are logged and returned as an E/9999
                // message. The window loop then keeps the pointer unchanged.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Omie", "-> Erro " + ex.Message + " - " + ex.StackTrace);
                string varMensagemRetorno = "Erro na Integração via Omie. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMensagemRetorno, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Omie", "-> Fim ------------------------------------------------------- ");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Lets a parse exception reach the caller, so bad JSON is reported as an error and not
        /// taken for an empty reply. A reply without a body (NOTFOUND) still gives default(T).
        /// </summary>
        private T funcGetObject<T>(string pObjJson)
        {
            try
            {
                // For a reference type, default(T) is null, which the page loop reads as the end
                // of data rather than as an error.
                if (pObjJson == null) return default(T);
                var varObjJson = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(pObjJson);
                return varObjJson;
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion private
    }
}
