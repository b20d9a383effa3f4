/*
 * Receives documents for a channel whose TypeInt is "EMAIL" and whose Proposal is "RECEIV".
 * funcExecuteAsync builds a mail client through clsEmailFactory and then runs three steps in
 * order: the queued-XML receiver, the mailbox pass and the queued-book receiver. The mailbox pass
 * fetches the mail list in rounds, processes each round's messages concurrently up to the
 * configured thread count, and closes POP3 connections between rounds. For each message, the valid
 * attachments go to the inherited funcProcessFileAsync, and the message is then deleted or moved
 * to a folder chosen from the outcome.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using util.fiscal.io;
using NLog;
using srv.fiscal.io.email;

namespace srv.fiscal.io
{
    public class clsReceiverByEmail : clsAbsInterface, intInterfaceType
    {
        public clsReceiverByEmail(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
        }

        /// <summary>
        /// A failing step does not stop the later ones, because each result is merged and execution
        /// continues; only an exception skips the rest. Step results are merged only when they
        /// report an error, so informational messages from successful steps never reach the caller.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                if (this.varclsChannel.TypeInt.Equals("EMAIL") == false)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Inativa --------------------------------------------------- ");
                    return varclsReturnFunc;
                }
                // A null TypeInt or Proposal throws on Equals, and the catch below reports it as
                // message code "9999".
                if (this.varclsChannel.Proposal.Equals("RECEIV") == false)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Configuração de Entrada incompleta -------------------------- ");
                    return varclsReturnFunc;
                }
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Inicio --------------------------------------------------- ");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> MailBox a Processar : " + this.varclsChannel.Email_UserId);

                #region obter o client de Email

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Obtendo Objeto de Comunicação " + this.varclsChannel.Email_Protocol);
                // One client instance serves the whole run. The mailbox loop and every concurrent
                // item call in funcProcessListAsync share it.
                intEmailType varclsEmailClient = new clsEmailFactory().funcGetClass(varclsConfig, varclsChannel, varclsTracer, pclsTaskAction, null);

                #endregion

                #region queueXml

                clsReceiverByQueueXml varclsReceiverByQueueXml = new clsReceiverByQueueXml(varclsConfig, varclsChannel, varclsTracer);
                util.fiscal.io.clsReturn varReturn = await varclsReceiverByQueueXml.funcExecuteAsync();
                if (varReturn.HasError)
                    varclsReturnFunc.AddRange(varReturn);

                #endregion

                #region obter email e processar 

                util.fiscal.io.clsReturn varReturn6 = await funcProcessMailBoxAsync(varclsEmailClient);
                if (varReturn6.HasError)
                    varclsReturnFunc.AddRange(varReturn6);

                #endregion

                #region queueBook

                clsReceiverByQueueBook varclsReceiverByQueueBook = new clsReceiverByQueueBook(varclsConfig, varclsChannel, varclsTracer);
                util.fiscal.io.clsReturn varReturnBook = await varclsReceiverByQueueBook.funcExecuteAsync();
                if (varReturnBook.HasError)
                    varclsReturnFunc.AddRange(varReturnBook);

                #endregion
            }
            catch (Exception exp)
            {
                this.varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "-> Erro " + exp.Message + " - " + exp.StackTrace);
                string varMessage = "Erro na Integração via Email. " + exp.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exp, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim ------------------------------------------------------- ");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Repeats fetch, process and, for POP3, close until the server returns a null or empty
        /// list or any error has been collected. Each new list is shorter only because processed
        /// messages are deleted or moved in funcProcessItemAsync. A round that collects an error
        /// stops all further rounds.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcProcessMailBoxAsync(intEmailType pclsEmailClient)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {

                #region pop3

                bool varExitLoop = false;
                while (varExitLoop == false)
                {
                    #region getMail

                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Obtendo a Lista de Emails ...");
                    util.fiscal.io.clsReturn varReturn1 = await pclsEmailClient.funcGetMailListAsync();
                    if (varReturn1.HasError)
                        varclsReturnFunc.AddRange(varReturn1);
                    // Tests the accumulated result rather than only varReturn1, so an error from
                    // any earlier step also ends the loop.
                    if (varclsReturnFunc.HasError)
                    {
                        varExitLoop = true;
                        break;
                    }
                    // The list travels as the value named "Object" inside the clsReturn. A value
                    // of any other type makes the cast throw, and the outer catch reports it.
                    List<clsMailInfo> varList = (List<clsMailInfo>)varReturn1.GetObject("Object");
                    if (varList == null)
                    {
                        varExitLoop = true;
                        break;
                    }
                    else if (varList.Count <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    #endregion

                    #region processList

                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Processando a Lista de Emails ...");
                    util.fiscal.io.clsReturn varReturn2 = await funcProcessListAsync(pclsEmailClient, varList);
                    if (varReturn2.HasError)
                        varclsReturnFunc.AddRange(varReturn2);
                    if (varclsReturnFunc.HasError)
                    {
                        varExitLoop = true;
                        break;
                    }

                    #endregion

                    #region closePOP3

                    // Closing here, before the next fetch, makes the next round start a new POP3
                    // session. Other protocols keep their connection across rounds.
                    if (util.fiscal.io.clsFunction.IsEqual(varclsChannel.Email_Protocol, "POP3"))
                    {
                        util.fiscal.io.clsReturn varReturn3 = await pclsEmailClient.funcCloseConnectionAsync();
                        if (varReturn3.HasError)
                            varclsReturnFunc.AddRange(varReturn3);
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        varExitLoop = true;
                        break;
                    }

                    #endregion
                }
                // A POP3 session sees the mailbox as it was at login: the connection is closed after
                // the last (empty) round too, so the next run logs in again and sees new mail.
                if (util.fiscal.io.clsFunction.IsEqual(varclsChannel.Email_Protocol, "POP3"))
                    varclsReturnFunc.AddRange(await pclsEmailClient.funcCloseConnectionAsync());
                varExitLoop = false;
                #endregion
            }
            catch (Exception exp)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "-> Erro " + exp.Message + " - " + exp.StackTrace);
                string varMessage = "Erro na Integração via Email. " + exp.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exp, ""));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Processes one round's messages concurrently. ParallelThreads sets the limit only when
        /// IsParallel() is true and the value converts to a positive number; otherwise messages are
        /// handled one at a time. Example: with IsParallel() true and ParallelThreads "4", four
        /// funcProcessItemAsync calls run at once, while "0" falls back to 1.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcProcessListAsync(intEmailType pclsEmailClient, List<clsMailInfo> pEmailInfoList)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                int varMaxDegreeOfParallelism = util.fiscal.io.clsFunction.funcConvStrToInt(varclsConfig.ParallelThreads);
                if (varclsConfig.IsParallel() == false || varMaxDegreeOfParallelism <= 0)
                {
                    varMaxDegreeOfParallelism = 1;
                }
                var varSemaphore = new SemaphoreSlim(varMaxDegreeOfParallelism);

                #region task

                // Select creates one task per message, and the tasks start running as Task.WhenAll
                // enumerates them. The semaphore keeps all but the allowed number waiting before
                // funcProcessItemAsync.
                var varTaskList = pEmailInfoList.Select(async varObjItem =>
                {
                    clsReturn varclsRetItem = new clsReturn();
                    try
                    {
                        await varSemaphore.WaitAsync();
                        varclsRetItem = await funcProcessItemAsync(pclsEmailClient, varObjItem);
                    }
                    catch (Exception exp) { varclsReturnFunc.AddException(exp); }
                    finally
                    {
                        varSemaphore.Release();
                    }
                    // Appending to the shared result is done under varObjLock, inherited from the
                    // base class, because several items can finish at the same time. Only the
                    // item's Messages are merged, so values it set, such as ProcType, stay with
                    // that item.
                    lock (this.varObjLock)
                    {
                        varclsReturnFunc.AddRange(varclsRetItem.Messages);
                    }
                });
                // Completes only when every message of the round has been handled, so the caller's
                // close and next fetch never overlap item work.
                await Task.WhenAll(varTaskList);

                #endregion
            }
            catch (Exception exp)
            {
                this.varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "-> Erro " + exp.Message + " - " + exp.StackTrace);
                string varMessage = "Erro na Integração via Email. " + exp.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exp, ""));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Handles one message: it filters the attachments, imports each remaining one, then
        /// deletes or moves the message based on the collected result. An error in one attachment
        /// does not abort the message; it is kept and later decides the target folder.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcProcessItemAsync(intEmailType pclsEmailClient, clsMailInfo pclsclsMailInfo)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Processando o e-mail : " + pclsclsMailInfo.Email.Subject);
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", string.Format("--> Total de Anexos : {0}", pclsclsMailInfo.Email.Attachments.Count));

                #region validAttached

                // Works on a copy of the attachment list, so dropping rejected names leaves the
                // message's own collection unchanged. Each rejected attachment is traced.
                var varAttachedList = pclsclsMailInfo.Email.Attachments.ToList();
                varAttachedList.RemoveAll(attached =>
                {
                    if (util.fiscal.io.clsFunction.funcIsValidAttached(attached.FileName) == false)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Anexo: " + attached.FileName + " - Extensão inválida");
                        return true;
                    }
                    return false;
                });
                // When no valid attachment is left, ProcType enInvalidFile is recorded on this
                // same result, which funcGetProcessTypeCode later receives.
                if (varAttachedList.Count <= 0)
                    varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("ProcType", enProcessType.enInvalidFile));

                #endregion

                // Unlike the top-level steps, every attachment result is merged here, with or
                // without errors. A failing attachment is caught so the remaining ones are still
                // tried, and its error makes HasError true for the actionEmail step.
                foreach (Limilabs.Mail.MIME.MimeData varAttached in varAttachedList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "--> Processando o anexo : " + varAttached.FileName);
                        util.fiscal.io.clsReturn varReturn4 = await funcProcessFileAsync(varAttached.GetMemoryStream(), varAttached.FileName);
                        varclsReturnFunc.AddRange(varReturn4);
                    }
                    catch (Exception exp)
                    {
                        varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "-> Anexo : " + varAttached.FileName + ".Erro " + exp.Message + " - " + exp.StackTrace);
                        string varMessage = "Erro na Integração via Email. " + exp.Message;
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exp, ""));
                    }
                }

                #region actionEmail

                // Decided only after all attachments, because both the group code and HasError
                // depend on the full result. Example: with Email_ActionIn not "DELE", no group and
                // one failed attachment, the message moves to "Zalsaria_Com_Erro".
                string varEmailActionIn = util.fiscal.io.clsFunction.funcGetValue(this.varclsChannel.Email_ActionIn, "");
                string varProcessTypeGroup = funcGetProcessTypeCode(varclsReturnFunc);
                // Processed messages are deleted when Email_ActionIn is "DELE", and otherwise
                // moved to the processed folder. Any other named group always means a move.
                // Without a group, "DELE" deletes even on error. Otherwise errors go to
                // "Zalsaria_Com_Erro" and the rest to "Zalsaria_Invalidos".
                if (util.fiscal.io.clsFunction.IsEqual(varProcessTypeGroup, "Zalsaria_Processados", true))
                {
                    if (util.fiscal.io.clsFunction.IsEqual(varEmailActionIn, "DELE", true))
                    {
                        await pclsEmailClient.funcDeleteEmailAsync(pclsclsMailInfo);
                    }
                    else
                    {
                        await pclsEmailClient.funcMoveEmailAsync(pclsclsMailInfo, varProcessTypeGroup);
                    }
                }
                else if (util.fiscal.io.clsFunction.IsEmpty(varProcessTypeGroup) == false)
                {
                    await pclsEmailClient.funcMoveEmailAsync(pclsclsMailInfo, varProcessTypeGroup);
                }
                else if (util.fiscal.io.clsFunction.IsEqual(varEmailActionIn, "DELE", true))
                {
                    await pclsEmailClient.funcDeleteEmailAsync(pclsclsMailInfo);
                }
                else if (varclsReturnFunc.HasError)
                {
                    await pclsEmailClient.funcMoveEmailAsync(pclsclsMailInfo, "Zalsaria_Com_Erro");
                }
                else
                {
                    await pclsEmailClient.funcMoveEmailAsync(pclsclsMailInfo, "Zalsaria_Invalidos");
                }

                #endregion
            }
            catch (Exception exp)
            {
                // A failure in the move or delete also lands here as an error. That error reaches
                // the list result and stops the mailbox loop after this round.
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "-> E-mail : " + pclsclsMailInfo.Email.Subject + ".Erro " + exp.Message + " - " + exp.StackTrace);
                string varMessage = "Erro na Integração via Email. " + exp.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exp, ""));
            }
            return varclsReturnFunc;
        }
    }
}
