/*
 * Reconciles the scheduled inbound integration tasks of every receiving channel with that
 * channel's configuration. funcSyncInboundAsync walks each channel returned by
 * clsDataChannel.funcGetReceivListAsync. For each inbound document type it asks
 * funcCheckInterfaceAsync to keep, create or delete the "INTEGRAÇÃO" task for that channel and
 * type, and a type counts as active only when it matches the channel's TypeInt.
 * funcCheckInterfaceAsync reads existing tasks through the shared varDataHandler and schedules
 * them through clsTaskScheduler. The overload that takes pMustClearTasks first deletes one
 * channel's current inbound tasks and then runs the full pass over all channels.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    public class clsChannelManager
    {
        /// <summary>
        /// Task-action data access shared by every method of this instance. All task lookups and
        /// deletions in this class go through it.
        /// </summary>
        private clsDataTaskAction varDataHandler = new clsDataTaskAction();
        /// <summary>
        /// Returns only the errors raised while listing channels or walking the loop. The clsReturn
        /// of each funcCheckInterfaceAsync call is never inspected, and that method catches its own
        /// exceptions. An exception here, such as Equals on a null TypeInt, ends the whole pass and
        /// leaves later channels unchecked.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcSyncInboundAsync()
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                List<Channel> varChannelList = await new clsDataChannel().funcGetReceivListAsync();
                foreach (Channel varChannel in varChannelList)
                {
                    string varTypeInt = varChannel.TypeInt;
                    // A channel gets either the RoboCopy folder task "PASTA-ENTRADA-01" or the
                    // plain "PASTA-ENTRADA", never both. funcCheckInterfaceAsync deletes the other
                    // one. "PASTA-ENTRADA-02", which imports what -01 copied into the sync folder,
                    // goes with -01 and is deleted without it.
                    if (clsSrvGeral.funcIsTaskWithRoboCopy(varChannel) == true)
                    {
                        await funcCheckInterfaceAsync(varChannel, "PASTA-ENTRADA-01", varTypeInt.Equals("FOLDER"));
                    }
                    else
                    {
                        await funcCheckInterfaceAsync(varChannel, "PASTA-ENTRADA", varTypeInt.Equals("FOLDER"));
                    }
                    await funcCheckInterfaceAsync(varChannel, "PASTA-ENTRADA-02", clsSrvGeral.funcIsTaskWithRoboCopy(varChannel));
                    // Each remaining type is active for at most one TypeInt. For a channel with
                    // TypeInt "FTP", only FTP-ENTRADA gets true, so a leftover EMAIL-ENTRADA,
                    // BLING-ENTRADA or similar task on that channel is deleted.
                    await funcCheckInterfaceAsync(varChannel, "FTP-ENTRADA", varTypeInt.Equals("FTP"));
                    await funcCheckInterfaceAsync(varChannel, "EMAIL-ENTRADA", varTypeInt.Equals("EMAIL"));
                    await funcCheckInterfaceAsync(varChannel, "APIWEB-ENTRADA", varTypeInt.Equals("APIWEB"));
                    await funcCheckInterfaceAsync(varChannel, "APISOC-ENTRADA", varTypeInt.Equals("APISOC"));
                    await funcCheckInterfaceAsync(varChannel, "OMIE-ENTRADA", varTypeInt.Equals("OMIE"));
                    await funcCheckInterfaceAsync(varChannel, "MLIVRE-ENTRADA", varTypeInt.Equals("MLIVRE"));
                    await funcCheckInterfaceAsync(varChannel, "BLING-ENTRADA", varTypeInt.Equals("BLING"));
                    await funcCheckInterfaceAsync(varChannel, "CDRIVE-ENTRADA", varTypeInt.Equals("CDRIVE"));
                    await funcCheckInterfaceAsync(varChannel, "PLUGIN-ENTRADA", varTypeInt.Equals("PLUGIN"));
                }
            }
            catch (Exception exp) { varclsReturnFunc.AddException(exp); }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Clears, then rebuilds. When pMustClearTasks is true, every "INTEGRAÇÃO" task for this
        /// channel's primary inbound doc type is deleted first, so the following pass finds none
        /// and schedules a fresh one if the channel is still active and has a filial. The pass
        /// covers all receiving channels, not only pclsChannelToVerify, and its result replaces
        /// this method's return value. If a deletion throws, the pass is skipped and only that
        /// exception is returned.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcSyncInboundAsync(Channel pclsChannelToVerify, bool pMustClearTasks)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                if (pMustClearTasks == true)
                {
                    List<TaskAction> varTaskActionList = await varDataHandler.funcGetListByActionDocTypeChannelAsync("INTEGRAÇÃO", funcGetInboundDocType(pclsChannelToVerify), pclsChannelToVerify.ID);
                    foreach (TaskAction varTaskAction in varTaskActionList)
                    {
                        await varDataHandler.funcDeleteAsync(varTaskAction);
                    }
                }
                varclsReturnFunc = await funcSyncInboundAsync();
            }
            catch (Exception exp) { varclsReturnFunc.AddException(exp); }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Maps a channel to the doc type used by its primary inbound task, using the same names
        /// funcSyncInboundAsync passes. A FOLDER channel gives PASTA-ENTRADA-01 with RoboCopy and
        /// PASTA-ENTRADA without it. Any other type gives TypeInt plus "-ENTRADA", so "OMIE" gives
        /// "OMIE-ENTRADA". PASTA-ENTRADA-02 is never returned, so clearing leaves that task in
        /// place.
        /// </summary>
        private static string funcGetInboundDocType(Channel pclsChannel)
        {
            if (pclsChannel.TypeInt == "FOLDER")
                return clsSrvGeral.funcIsTaskWithRoboCopy(pclsChannel) == true ? "PASTA-ENTRADA-01" : "PASTA-ENTRADA";
            return pclsChannel.TypeInt + "-ENTRADA";
        }

        /// <summary>
        /// Decides what happens to one channel's task of type pDocType. Only the scheduling
        /// branches set the return value; deletions leave it empty. Scheduler and filial data
        /// objects are created anew on each call.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcCheckInterfaceAsync(Channel pclsChannel, string pDocType, bool pTypeActive)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            clsTaskScheduler varclsTaskScheduler = new clsTaskScheduler();
            clsDataChannelFilial varclsDataChannel = new clsDataChannelFilial();
            try
            {
                bool varHasFilial = false;
                TaskAction varclsTaskActionItem;

                #region hasFilial

                // A channel counts as having a filial when ForAllCompanies is non-empty, or
                // otherwise when its channel-filial list has at least one entry. A null list
                // counts as none.
                if (!util.fiscal.io.clsFunction.IsEmpty(pclsChannel.ForAllCompanies))
                    varHasFilial = true;
                else
                {
                    List<ChannelFilial> varChannelFilialList = await varclsDataChannel.funcGetListByChannelAsync(pclsChannel.ID);
                    if (varChannelFilialList == null)
                        varHasFilial = false;
                    else if (varChannelFilialList.Count > 0)
                        varHasFilial = true;
                    else
                        varHasFilial = false;
                }

                #endregion

                // A null result means the channel has no task of this type yet, which is the only
                // case that can reach the insert branch below.
                varclsTaskActionItem = await varDataHandler.funcGetItemByActionDocTypeChannelAsync("INTEGRAÇÃO", pDocType, pclsChannel.ID);

                #region taskCheck

                // The first matching branch wins. An existing task is deleted when the channel has
                // no filial or the type is inactive, and rescheduled when the type is active. A
                // missing task is created only when the type is active and a filial exists.
                // Example: an FTP channel with two filials and an existing FTP-ENTRADA task gets
                // that task rescheduled. A missing task whose type is inactive leaves nothing to
                // do.
                if (varclsTaskActionItem != null && varHasFilial == false)
                {
                    await varDataHandler.funcDeleteAsync(varclsTaskActionItem);
                }
                else if (varclsTaskActionItem != null && pTypeActive == false)
                {
                    await varDataHandler.funcDeleteAsync(varclsTaskActionItem);
                }
                else if (varclsTaskActionItem != null && pTypeActive == true)
                {
                    varclsReturnFunc = await varclsTaskScheduler.funcScheduleInterfaceAsync(pDocType, pclsChannel, false);
                }
                else if (varclsTaskActionItem == null && pTypeActive == true && varHasFilial == true)
                {
                    // insert
                    varclsReturnFunc = await varclsTaskScheduler.funcScheduleInterfaceAsync(pDocType, pclsChannel, false);
                }

                // Runs whatever pTypeActive is. Checking PASTA-ENTRADA removes the -01 task, and
                // checking -01 removes PASTA-ENTRADA, so the two folder modes cannot both remain
                // after a pass.
                if (util.fiscal.io.clsFunction.IsEqual(pDocType, "PASTA-ENTRADA"))
                {
                    varclsTaskActionItem = await varDataHandler.funcGetItemByActionDocTypeChannelAsync("INTEGRAÇÃO", "PASTA-ENTRADA-01", pclsChannel.ID);
                    await varDataHandler.funcDeleteAsync(varclsTaskActionItem);
                }
                else if (util.fiscal.io.clsFunction.IsEqual(pDocType, "PASTA-ENTRADA-01"))
                {
                    varclsTaskActionItem = await varDataHandler.funcGetItemByActionDocTypeChannelAsync("INTEGRAÇÃO", "PASTA-ENTRADA", pclsChannel.ID);
                    await varDataHandler.funcDeleteAsync(varclsTaskActionItem);
                }

                #endregion

            }
            catch (Exception exp) { varclsReturnFunc.AddException(exp); }
            return varclsReturnFunc;
        }
    }
}
