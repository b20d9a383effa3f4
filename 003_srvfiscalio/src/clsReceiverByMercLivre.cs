/*
 * Pulls fiscal documents from the Mercado Livre service for one channel and hands each downloaded
 * archive to the inherited file processor. funcExecuteAsync checks that the channel is of type
 * MLIVRE with proposal RECEIV, then walks the channel's pointer rows one document type at a time.
 * For each row, funcGetDFeListByDFeTypeAsync splits the span from the stored pointer date up to
 * today into short windows and calls funcGetDFeListByDateAsync for each one. After every window
 * that succeeds, it saves the pointer. Exceptions at each level are caught, logged and turned into
 * an E/9999 message, and any error stops the rest of that run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using plugin.fiscal.io;
using util.fiscal.io;
using data.fiscal.io;
using System.Windows.Forms;
using NLog.Fluent;
using System.IO;

namespace srv.fiscal.io
{
    /// <summary>
    /// The config, channel and tracer members set in the constructor are inherited and read by
    /// every method below. funcProcessFileAsync, used in the download step, is reached through the
    /// same base.
    /// </summary>
    public class clsReceiverByMercLivre : clsAbsInterface, intInterfaceType
    {
        #region private
        /// <summary>
        /// One client per receiver instance. Only funcGetDFeListByDateAsync uses it, to fetch the
        /// archive for one date window.
        /// </summary>
        private clsMercLivreService _clsMLivreClient = new clsMercLivreService();
        /// <summary>
        /// Reads the channel's pointer rows and writes back each pointer date after it is advanced.
        /// </summary>
        private clsDataChannelPointer _clsDataChannelPointer = new clsDataChannelPointer();
        #endregion private

        #region constructor
        /// <summary>
        /// Only stores the three arguments. Nothing is queried until funcExecuteAsync runs.
        /// </summary>
        public clsReceiverByMercLivre(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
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
                if (!clsFunction.IsEqual(varclsChannel.TypeInt, "MLIVRE"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Mercado Livre", "-> Inativa --------------------------------------------------- ");
                    return varclsReturnFunc;
                }
                //----------------------------------------------------------------------
                if (!clsFunction.IsEqual(varclsChannel.Proposal, "RECEIV"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Mercado Livre", "-> Configuração de Entrada incompleta ------------------------ ");
                    return varclsReturnFunc;
                }
                //----------------------------------------------------------------------
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Mercado Livre", "-> Inicio ---------------------------------------------------");
                //--------------------------------------------------------------------
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Mercado Livre", "-> Obtendo Tipos de Documentos para Busca ------------------------------");

                // One row per document type configured for this channel. Each row carries the type
                // and the date pointer that marks how far that type was already read.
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
                // Any exception from the pointer lookup or the per-type work is logged with its
                // stack trace. It is returned as message E/9999 instead of being thrown.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Mercado Livre", "-> Erro " + ex.Message + " - " + ex.StackTrace);
                string varMensagemRetorno = "Erro na Integração via Mercado Livre. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMensagemRetorno, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Mercado Livre", "-> Fim ------------------------------------------------------- ");
            }

            return varclsReturnFunc;
        }
        #endregion public

        #region private
        /// <summary>
        /// Reads one document type from its saved pointer date up to today, in windows of begin and
        /// the following day, clamped to today. Example with today as D and a pointer of D-3: it
        /// queries D-3..D-2 and saves D-2. It then queries D-1..D, saves D, and stops because the
        /// next begin, D+1, is past today.
        /// </summary>
        private async Task<clsReturn> funcGetDFeListByDFeTypeAsync(ChannelPointer pclsModel)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //-------------------------------------------------------------------
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Mercado Livre", "-> Obtendo Documentos do Tipo : " + pclsModel.DFeType + " ------------------------------");

                //-------------------------------------------------------------------
                if (clsFunction.IsEmpty(pclsModel.DFePointer))
                {
                    // With no pointer yet, the search starts today and gives a single window from
                    // today to today.
                    pclsModel.DFePointer = DateTime.Now.ToString("yyyy.MM.dd");
                }

                DateTime varBeginDate = clsFunction.funcGetDate(pclsModel.DFePointer);
                // Today goes through the same date-only string and the same parser as the pointer,
                // so the two values are compared on the same footing.
                DateTime varLimitDate = clsFunction.funcGetDate(DateTime.Now.ToString("yyyy.MM.dd"));

                //-------------------------------------------------------------------
                bool varExitLoopDate = false;
                while (varExitLoopDate != true)
                {
                    //---------------------------------------------------------------
                    DateTime varEndOfDate = varBeginDate.AddDays(1);
                    // Clamping keeps the last window from reaching past today.
                    if (varEndOfDate > varLimitDate)
                    {
                        varEndOfDate = varLimitDate;
                    }

                    //---------------------------------------------------------------
                    //Se a Data inicial for maior que a data de Hoje não pesquisa
                    if (varBeginDate > varLimitDate)
                    {
                        // A pointer already later than today ends this type without any query.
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
                    string varDateFrom = varBeginDate.ToString("yyyyMMdd");
                    string varDateTo = varEndOfDate.ToString("yyyyMMdd");

                    //---------------------------------------------------------------
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Mercado Livre", "-> Obtendo documentos entre " + varDateFrom + " -> " + varDateTo);

                    //---------------------------------------------------------------
                    var varReturn = await funcGetDFeListByDateAsync(pclsModel, varDateFrom, varDateTo);
                    // On a failed window the pointer is not advanced, so the next run asks for
                    // this same window again.
                    if (varReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturn);
                        break;
                    }

                    //---------------------------------------------------------------
                    varBeginDate = varEndOfDate.AddDays(1);
                    pclsModel.DFePointer = varEndOfDate.ToString("yyyy.MM.dd");

                    // Saved after every successful window, so progress made so far is kept if a
                    // later window fails or throws.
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
                // Exceptions here, including a failed pointer update, become an E/9999 message and
                // end this type. The caller then stops the remaining types.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Mercado Livre", "-> Erro " + ex.Message + " - " + ex.StackTrace);
                string varMensagemRetorno = "Erro na Integração via Mercado Livre. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMensagemRetorno, ex, ""));
            }
            finally
            {
                // Each level logs its own end line, so one run produces several end entries.
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Mercado Livre", "-> Fim ------------------------------------------------------- ");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Fetches the archive for one window and passes its bytes to the file processor under the
        /// fixed name MercadoLivre.zip.
        /// </summary>
        private async Task<clsReturn> funcGetDFeListByDateAsync(ChannelPointer pclsChannelPointer, string pBeginDate, string pEndOfDate)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            
            try
            {
                // The service result becomes this method's result, so a failed call is returned to
                // the window loop exactly as the service built it.
                varclsReturnFunc = await _clsMLivreClient.funcGetDocListAsync(varclsChannel, pBeginDate, pEndOfDate);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                
                //-------------------------------------------------------------
                var varDecodedBytesPDF = varclsReturnFunc.GetObject<byte[]>("Response");
                // No bytes under Response means there is nothing to process. The service result is
                // returned with no error added here.
                if (varDecodedBytesPDF == null)
                {
                    return varclsReturnFunc;
                }

                //-------------------------------------------------------------
                using (MemoryStream varclsStream = new MemoryStream(varDecodedBytesPDF))
                {
                    // The processing result replaces the service result, so only its messages
                    // reach the caller.
                    varclsReturnFunc = await funcProcessFileAsync(varclsStream, "MercadoLivre.zip");
                }

                //-------------------------------------------------------------
                varDecodedBytesPDF = null;
            }
            catch (Exception ex)
            {
                // When an exception follows the service call, the message is added to whichever
                // result is held at that moment.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Mercado Livre", "-> Erro " + ex.Message + " - " + ex.StackTrace);
                string varMensagemRetorno = "Erro na Integração via Mercado Livre. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMensagemRetorno, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Mercado Livre", "-> Fim ------------------------------------------------------- ");
            }

            return varclsReturnFunc;
        }
        #endregion private
    }
}
