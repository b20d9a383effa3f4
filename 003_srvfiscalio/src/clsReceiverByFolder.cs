/*
 * Handles one folder task for a channel whose TypeInt is "FOLDER" and whose Proposal is "RECEIV",
 * choosing the work from the task's DocType. PASTA-ENTRADA-01, and PASTA-ENTRADA when
 * Folder_ActionIn is "KEEP", copy the channel's Folder_FolderIn into its sync folder with
 * clsRoboCopyService. A DocType containing PASTA-ENTRADA-02 imports from that sync folder, and any
 * other DocType imports straight from Folder_FolderIn. Both imports go through the inherited
 * funcProcessFolderDataAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;
using NLog;

namespace srv.fiscal.io
{
    public class clsReceiverByFolder : clsAbsInterface, intInterfaceType
    {
        public clsReceiverByFolder(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
        }

        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            util.fiscal.io.clsReturn varclsReturn = new util.fiscal.io.clsReturn();
            clsFileManager varFileManager = new clsFileManager();
            try
            {
                // Read before the type checks, so a null task action throws and is reported by the
                // catch instead of being traced as an inactive channel.
                string varFilial = pclsTaskAction.Filial;
                if (this.varclsChannel.TypeInt.Equals("FOLDER") == false)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Inativa --------------------------------------------------- ");
                    return varclsReturn;
                }
                if (this.varclsChannel.Proposal.Equals("RECEIV") == false)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Configuração de Entrada incompleta ------------------------ ");
                    return varclsReturn;
                }
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Inicio ---------------------------------------------------");

                #region config

                string varFolderActionIn = util.fiscal.io.clsFunction.funcGetValue(this.varclsChannel.Folder_ActionIn, "");
                string varDocType = util.fiscal.io.clsFunction.funcGetValue(pclsTaskAction.DocType, "");
                string varFolderMidName = varFileManager.funcGetChannelSyncFolder(varclsChannel.ID);
                // The sync folder is both the RoboCopy target and the -02 source. It is chosen
                // with Contains rather than equality, so any DocType holding "PASTA-ENTRADA-02"
                // reads from it, while every other type reads Folder_FolderIn.
                string varFolderName = varDocType.Contains("PASTA-ENTRADA-02") ? varFolderMidName : this.varclsChannel.Folder_FolderIn;

                #endregion

                #region execute

                if (util.fiscal.io.clsFunction.IsEqual(varDocType, "PASTA-ENTRADA-01"))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Diretório a Processar : " + varFolderName);
                    clsRoboCopyService varclsRoboCopyService = new clsRoboCopyService(pclsTaskAction, "Integração via Diretório");
                    varclsReturn = await varclsRoboCopyService.funcExecuteRoboCopyAsync(varFolderName, varFolderMidName);
                }
                else if (util.fiscal.io.clsFunction.IsEqual(varDocType, "PASTA-ENTRADA") && util.fiscal.io.clsFunction.IsEqual(varFolderActionIn, "KEEP"))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Diretório a Processar : " + varFolderName);
                    clsRoboCopyService varclsRoboCopyService = new clsRoboCopyService(pclsTaskAction, "Integração via Diretório");
                    varclsReturn = await varclsRoboCopyService.funcExecuteRoboCopyAsync(varFolderName, varFolderMidName);
                }
                else if (varDocType.Contains("PASTA-ENTRADA-02"))
                {
                    // The folder user and password are blanked on this receiver's channel before
                    // the -02 import and remain blank on that object afterwards.
                    varclsChannel.Folder_UserId = varclsChannel.Folder_Password = string.Empty;
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Diretório a Processar : " + varFolderName);
                    varclsReturn = await funcProcessFolderDataAsync(varFolderName, varFilial, true);
                }
                else
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Diretório a Processar : " + varFolderName);
                    // Apart from the folder, the last argument (false here, true for -02) is the
                    // only difference between the two imports.
                    varclsReturn = await funcProcessFolderDataAsync(varFolderName, varFilial, false);
                }

                #endregion
            }
            catch (Exception exp)
            {
                this.varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Diretório", "-> Erro " + exp.Message + " - " + exp.StackTrace);
                string varMessage = "Erro na Integração via Diretório. " + exp.Message;
                varclsReturn.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exp, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Fim ------------------------------------------------------- ");
            }
            return varclsReturn;

        }
    }
}
