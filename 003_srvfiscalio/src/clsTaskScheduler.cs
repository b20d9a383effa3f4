/*
 * Creates, rewrites and removes rows in the task-action table through clsDataTaskAction. Each row
 * names a background job by Action, DocType, DocKey, Filial, Channel and Machine, and carries
 * scheduling fields such as NextRun, Frequency, Times, WaitMint and NextAction. Public methods
 * mostly take one of three shapes: look the row up and return if found (add once), look it up and
 * then insert or update by TaskId (upsert), or insert with no lookup at all. The private
 * funcDefineMachineAsync picks the Machine for a filial's task, and a service process always gets
 * an empty Machine. The sync methods walk the filial list and add or delete scan rows to match
 * each filial's settings.
 */
using data.fiscal.io;
using plugin.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Holds no state beyond the data-access fields below. Every method reads what it needs from
    /// its arguments or the database on each call, so no setup call has to come first. Most public
    /// methods catch every exception into the clsReturn they return. ActionDone is set only on
    /// paths that reach the final insert, update or batch call, and early returns leave it false.
    /// </summary>
    public class clsTaskScheduler
    {
        /// <summary>
        /// Action value that funcAddTaskToConfirmOperationAsync writes. Because it is a const, its
        /// text is compiled into any assembly that references it, so a change to the text needs
        /// those callers rebuilt as well.
        /// </summary>
        public const string CONFIRM_DOC_ACTION = "CONFIRM-OPERATION";

        #region Objects

        /// <summary>
        /// Used only by funcGetDocQaNextRunAsync, which reads a stored document's DtAut and HrAut
        /// through it.
        /// </summary>
        private clsDataDoc varclsDataDoc = new clsDataDoc();
        /// <summary>
        /// Reads parameters by name: the fallback export certificate serial, the
        /// Export-Siscomex-IsActive flag and the FIX-DATA-TABLE markers.
        /// </summary>
        private clsDataParameter _clsDataParam = new clsDataParameter();
        /// <summary>
        /// Data access for task-action rows. Every method that schedules or removes a task goes
        /// through this one instance for lookup, insert, update and delete.
        /// </summary>
        private clsDataTaskAction _clsDataTaskAction = new clsDataTaskAction();
        /// <summary>
        /// Certificate lookups for funcDefineMachineAsync. Whether the found certificate has a
        /// CrtMastKey decides which branch chooses the machine.
        /// </summary>
        private clsDataCertificate _clsDataCert = new clsDataCertificate();

        #endregion

        #region Private

        /// <summary>
        /// Returns the Machine value to store on a filial's task. The order of the tests matters.
        /// pForceByServer returns empty before any lookup, and a null filial then returns the local
        /// machine name. After that, the certificate (normal or comex) and the external system
        /// pExtSystId decide. Example: a certificate with a CrtMastKey, no ExtSyst found and
        /// funcHasFiscalServerAsync true gives an empty string. The same case with no fiscal server
        /// gives Environment.MachineName.
        /// </summary>
        private async Task<string> funcDefineMachineAsync(FilialView pclsFilial, string pExtSystId = "", bool pComexCert = false, bool pForceByServer = false)
        {
            clsDataExtSyst varclsDataExtSyst = new clsDataExtSyst();
            clsWorkProcService varclsWorkService = new clsWorkProcService();

            // This default is returned unchanged only on the null-filial path. Every later path
            // assigns varMachine again before it returns.
            string varMachine = Environment.MachineName;

            // Callers pass clsFunction.IsService here, so a service process gets an empty machine
            // without a single database read.
            if (pForceByServer)
            {
                return string.Empty;
            }

            if (pclsFilial == null)
            {
                return varMachine;
            }

            // With the default pExtSystId of empty, the lookup runs with an empty key. A null
            // result is swapped for a blank ExtSyst just below, so the later reads of ID and
            // Machine do not throw.
            var varclsExtSyst = await varclsDataExtSyst.funcGetItemByKeyAsync(pExtSystId);

            if (varclsExtSyst == null)
            {
                varclsExtSyst = new ExtSyst();
            }

            Certificate varclsCert = null;

            // Normal tasks use the filial's own certificate, keyed by Certificado and CNPJ. Comex
            // tasks, which the Siscomex methods request with pComexCert true, use the filial's
            // ComexCertSerial. If that finds nothing, they use the serial stored in the
            // Export-Digital-Certificate parameter.
            if (!pComexCert)
            {
                varclsCert = await _clsDataCert.funcGetItemByKeyAsync(pclsFilial.Certificado, pclsFilial.CNPJ);
            }
            else
            {
                varclsCert = await _clsDataCert.funcGetItemByKeyAsync(pclsFilial.ComexCertSerial);

                if (varclsCert == null)
                {
                    var varComexCertSerial = await _clsDataParam.funcGetAsync("Export-Digital-Certificate", true);

                    varclsCert = await _clsDataCert.funcGetItemByKeyAsync(varComexCertSerial);
                }
            }

            // Replacing null with a new Certificate lets the CrtMastKey test run without a null
            // check. The branch taken then depends on what a new Certificate holds.
            if (varclsCert == null)
            {
                varclsCert = new Certificate();
            }

            // With a CrtMastKey, an ExtSyst that has a non-empty ID pins the task to that system's
            // Machine. With no such ExtSyst, a fiscal server gives an empty machine, and without
            // one the local name is used.
            if (!clsFunction.IsEmpty(varclsCert.CrtMastKey))
            {
                if (!clsFunction.IsEmpty(varclsExtSyst.ID))
                {
                    varMachine = varclsExtSyst.Machine;
                }
                else if (await varclsWorkService.funcHasFiscalServerAsync())
                {
                    varMachine = string.Empty;
                }
                else
                {
                    varMachine = Environment.MachineName;
                }
            }
            else if (!clsFunction.IsEqual(varclsExtSyst.Machine, ".", string.Empty))
            {
                // Without a CrtMastKey, the ExtSyst's Machine is used unless IsEqual matches it to
                // "." or empty, in which case the local name is used. This branch never consults
                // the fiscal server.
                varMachine = varclsExtSyst.Machine;
            }
            else
            {
                varMachine = Environment.MachineName;
            }

            return varMachine;
        }

        #endregion

        #region Public

        /// <summary>
        /// Releases tasks that were parked waiting for a certificate with the same CNPJ prefix. It
        /// sets their NextRun to now and clears WaitCert. It returns with nothing done for a null
        /// certificate, or for one with neither CNPJ nor CPF. ActionDone is never set here, so
        /// callers can only read errors from the result.
        /// </summary>
        public async Task<clsReturn> funcScheduleWaitCertAsync(clsSrvCertFull pclsCert)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (pclsCert == null)
                {
                    return varclsReturnFunc;
                }

                // The match key is the first eight characters of the CNPJ, or of the CPF when the
                // CNPJ is empty. The CNPJ wins when both are present.
                string varFixCNPJ = string.Empty;

                if (!clsFunction.IsEmpty(pclsCert.CNPJ))
                {
                    varFixCNPJ = clsFunction.funcSubString(pclsCert.CNPJ, 0, 8);
                }
                else if (!clsFunction.IsEmpty(pclsCert.CPF))
                {
                    varFixCNPJ = clsFunction.funcSubString(pclsCert.CPF, 0, 8);
                }

                // This is also reached when funcSubString yields empty, so an empty prefix never
                // queries the waiting list.
                if (clsFunction.IsEmpty(varFixCNPJ))
                {
                    return varclsReturnFunc;
                }

                string varMachine = Environment.MachineName;

                // funcGetListWaitCertAsync receives only the eight-character prefix, so every
                // waiting task whose filial matches that prefix is returned.
                var varList = await _clsDataTaskAction.funcGetListWaitCertAsync(varFixCNPJ);

                foreach (var varRow in varList)
                {
                    // Same pattern as every NextRun written in this class: local date, a literal
                    // T, the time to seconds and the zzz UTC offset.
                    varRow.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    varRow.WaitCert = string.Empty;
                }

                _ = _clsDataTaskAction.funcUpdateRangeAsync(varList);
            }
            catch (Exception varEx)
            {
                // Exceptions from the list query land here. The clsReturn is returned to the
                // caller rather than the exception being rethrown.
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Adds a CONSULTA-NSU-FALTANTE task once for one NSU number of a filial and doc type. If a
        /// row already exists for that filial, action, doc type, NSU text and machine, the method
        /// returns with ActionDone false and leaves the row as it is. The defaults are 720 tries
        /// with WaitMint 60, SystemAct X, and no channel or frequency. Dummy filials are skipped.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToConsultaNsuNumberAsync(FilialView pclsFilial, string pDocType, long pNSUNumber, int pTimes = 720)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The CNPJ is read before any null test, so a null pclsFilial throws here and ends
                // in the catch.
                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial.CNPJ))
                {
                    return varclsReturnFunc;
                }

                // The flag is simply clsFunction.IsService. Passing it as pForceByServer makes a
                // service process write an empty Machine, and makes any other process apply the
                // certificate rules.
                bool varHasFiscalServerParam = false;

                if (clsFunction.IsService)
                {
                    varHasFiscalServerParam = true;
                }

                string varMachine = await funcDefineMachineAsync(pclsFilial, pForceByServer: varHasFiscalServerParam);

                // The NSU number is stored as DocKey in decimal text, for example 1234 becomes
                // "1234". The same text goes into the lookup, so a repeated call finds the row.
                string varStrNSUNumber = pNSUNumber.ToString();

                // Lookup arguments run in this order: filial, action, doc type, doc key, channel,
                // machine. Machine is part of the key, so the same NSU scheduled from two
                // different machines yields two separate rows.
                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                     pclsFilial.CNPJ,
                                                                     "CONSULTA-NSU-FALTANTE",
                                                                     pDocType,
                                                                     varStrNSUNumber,
                                                                     string.Empty,
                                                                     varMachine);

                if (varclsTaskAction != null)
                {
                    return varclsReturnFunc;
                }

                varclsTaskAction = new TaskAction();

                varclsTaskAction.Action = "CONSULTA-NSU-FALTANTE";
                varclsTaskAction.DocType = pDocType;
                varclsTaskAction.DocKey = varStrNSUNumber;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = varMachine;
                varclsTaskAction.Filial = pclsFilial.CNPJ;
                varclsTaskAction.Frequency = string.Empty;
                varclsTaskAction.Times = pTimes.ToString();
                varclsTaskAction.WaitMint = "60";
                varclsTaskAction.SystemAct = "X";

                // A freshly built TaskAction reaches this test, so the insert path runs unless the
                // TaskAction constructor fills TaskId. NextRun is set to now only on that insert
                // path.
                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                // ActionDone becomes true only after the write returns. An early return for an
                // existing row leaves it false, so a caller can tell "already scheduled" from
                // "scheduled now".
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Same add-once shape as the NSU-number method, but for CONSULTA-NSU-SEQUENCIAL, with
        /// default pTimes 10. DocKey is "MaxNsu:" followed by the given text. Example:
        /// pMaxNsuNumber "500" gives DocKey "MaxNsu:500", so each new maximum gets its own row
        /// while a repeated maximum is skipped.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToConsultaNsuSequencialAsync(FilialView pclsFilial, string pDocType, string pMaxNsuNumber, int pTimes = 10)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial.CNPJ))
                {
                    return varclsReturnFunc;
                }

                bool varHasFiscalServerParam = false;

                if (clsFunction.IsService)
                {
                    varHasFiscalServerParam = true;
                }

                string varMachine = await funcDefineMachineAsync(pclsFilial, pForceByServer: varHasFiscalServerParam);

                string varDocKey = "MaxNsu:" + pMaxNsuNumber;

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                     pclsFilial.CNPJ,
                                                                     "CONSULTA-NSU-SEQUENCIAL",
                                                                     pDocType,
                                                                     varDocKey,
                                                                     string.Empty,
                                                                     varMachine);

                if (varclsTaskAction != null)
                {
                    return varclsReturnFunc;
                }

                varclsTaskAction = new TaskAction();

                varclsTaskAction.Action = "CONSULTA-NSU-SEQUENCIAL";
                varclsTaskAction.DocType = pDocType;
                varclsTaskAction.DocKey = varDocKey;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = varMachine;
                varclsTaskAction.Filial = pclsFilial.CNPJ;
                varclsTaskAction.Frequency = string.Empty;
                varclsTaskAction.Times = pTimes.ToString();
                varclsTaskAction.WaitMint = "60";
                varclsTaskAction.SystemAct = "X";

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Upserts a SEND-DATA / BATCHSCAN task keyed by the scan's BtsComIdnt as filial and BtsId
        /// as DocKey. Channel and machine are empty, so the row is not bound to any machine. An
        /// existing row has its fields rewritten but keeps its TaskId and NextRun, while a new row
        /// runs now. Times is 18 and WaitMint 60.
        /// </summary>
        public async Task<clsReturn> funcCreateTaskSendBatchScanAsync(BatchScan pclsBatchScan)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // BtsComIdnt serves as the filial key in the dummy test, the lookup and the stored
                // row alike. A null pclsBatchScan throws here and is caught.
                if (clsSrvGeral.funcIsDummnyFilial(pclsBatchScan.BtsComIdnt))
                {
                    return varclsReturnFunc;
                }

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                     pclsBatchScan.BtsComIdnt,
                                                                     "SEND-DATA",
                                                                     "BATCHSCAN",
                                                                     pclsBatchScan.BtsId,
                                                                     string.Empty,
                                                                     string.Empty);

                // A found row keeps its TaskId, which sends the write below to update instead of
                // insert.
                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "SEND-DATA";
                varclsTaskAction.DocType = "BATCHSCAN";
                varclsTaskAction.DocKey = pclsBatchScan.BtsId;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = string.Empty;
                varclsTaskAction.Filial = pclsBatchScan.BtsComIdnt;
                varclsTaskAction.Frequency = string.Empty;
                varclsTaskAction.Times = "18";
                varclsTaskAction.WaitMint = "60";
                varclsTaskAction.SystemAct = "X";

                // NextRun is assigned only for new rows, so an update leaves the stored next run
                // time as it was.
                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Same upsert as funcCreateTaskSendBatchScanAsync, with action BAIXA-DOCS-PASSADO and the
        /// scan's BtsDocType as DocType. It differs in leaving SystemAct empty, where the send task
        /// writes X.
        /// </summary>
        public async Task<clsReturn> funcCreateTaskGetPastScanAsync(BatchScan pclsBatchScan)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsSrvGeral.funcIsDummnyFilial(pclsBatchScan.BtsComIdnt))
                {
                    return varclsReturnFunc;
                }

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                     pclsBatchScan.BtsComIdnt,
                                                                     "BAIXA-DOCS-PASSADO",
                                                                     pclsBatchScan.BtsDocType,
                                                                     pclsBatchScan.BtsId,
                                                                     string.Empty,
                                                                     string.Empty);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "BAIXA-DOCS-PASSADO";
                varclsTaskAction.DocType = pclsBatchScan.BtsDocType;
                varclsTaskAction.DocKey = pclsBatchScan.BtsId;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = string.Empty;
                varclsTaskAction.Filial = pclsBatchScan.BtsComIdnt;
                varclsTaskAction.Frequency = string.Empty;
                varclsTaskAction.Times = "18";
                varclsTaskAction.WaitMint = "60";
                varclsTaskAction.SystemAct = string.Empty;

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Upserts one CONEXÃO task per external system. Frequency and Machine are taken from the
        /// ExtSyst and Times is 1. An existing row keeps its NextRun, so calling this again does
        /// not move the next run time of a row that is already scheduled. A null pclsExtSyst throws
        /// on the first property read and is caught.
        /// </summary>
        public async Task<clsReturn> funcScheduleConnectivityAsync(ExtSyst pclsExtSyst)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // This lookup takes only action, doc type and channel, with the system's ID in the
                // channel slot. A change to the system's Machine or Description therefore rewrites
                // the same row instead of adding another.
                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByActionDocTypeChannelAsync(
                                                                     "CONEXÃO",
                                                                     pclsExtSyst.SysType,
                                                                     pclsExtSyst.ID);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "CONEXÃO";
                varclsTaskAction.DocType = pclsExtSyst.SysType;
                // DocKey holds the system's Description, which takes no part in the lookup.
                // Renaming the system only rewrites DocKey on the existing row.
                varclsTaskAction.DocKey = pclsExtSyst.Description;
                varclsTaskAction.Channel = pclsExtSyst.ID;
                varclsTaskAction.Frequency = pclsExtSyst.Frequency;
                varclsTaskAction.Times = "1";
                varclsTaskAction.Machine = pclsExtSyst.Machine;

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Upserts the INTEGRAÇÃO task for a channel and doc type, found by action, doc type and
        /// channel ID. Ad hoc channels become rows with no frequency and NextAction DELONSUCESS.
        /// For a channel that is not ad hoc, pFinish resets the row to 20 tries every 30 minutes
        /// with NextAction FINISH, and clears Counter and Finished. BatchNum always comes from the
        /// channel.
        /// </summary>
        public async Task<clsReturn> funcScheduleInterfaceAsync(string pDocType, Channel pclsChannel, bool pFinish)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByActionDocTypeChannelAsync(
                                                                     "INTEGRAÇÃO",
                                                                     pDocType,
                                                                     pclsChannel.ID);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "INTEGRAÇÃO";
                varclsTaskAction.DocType = pDocType;
                varclsTaskAction.DocKey = pclsChannel.Description;
                varclsTaskAction.Channel = pclsChannel.ID;
                varclsTaskAction.Machine = pclsChannel.Machine;
                varclsTaskAction.Frequency = pclsChannel.Frequency;

                if (!clsFunction.IsEmpty(pclsChannel.ChannelAdHoc))
                {
                    varclsTaskAction.Frequency = string.Empty;
                }

                varclsTaskAction.Times = "1";
                varclsTaskAction.BatchNum = pclsChannel.BatchNum;

                // Net effect of these three branches: Machine becomes empty only when
                // IsAutoCreated is empty and RunOnServer is set. Every other case keeps the
                // channel's Machine.
                if (!clsFunction.IsEmpty(pclsChannel.IsAutoCreated))
                {
                    varclsTaskAction.Machine = pclsChannel.Machine;
                }
                else if (!clsFunction.IsEmpty(pclsChannel.RunOnServer))
                {
                    varclsTaskAction.Machine = string.Empty;
                }
                else
                {
                    varclsTaskAction.Machine = pclsChannel.Machine;
                }

                // Ad hoc is tested first, so an ad hoc channel ignores pFinish entirely.
                if (!clsFunction.IsEmpty(pclsChannel.ChannelAdHoc))
                {
                    varclsTaskAction.Frequency = string.Empty;
                    varclsTaskAction.NextAction = "DELONSUCESS";
                }
                else if (pFinish)
                {
                    varclsTaskAction.Frequency = string.Empty;
                    varclsTaskAction.NextAction = "FINISH";
                    varclsTaskAction.Counter = string.Empty;
                    varclsTaskAction.Times = "20";
                    varclsTaskAction.WaitMint = "30";
                    varclsTaskAction.Finished = string.Empty;
                }

                // NextRun is set for new rows, and for found rows that have none. Example: pFinish
                // true on a new row gives WaitMint "30", so NextRun is now plus 30 minutes. A
                // found row that already has a NextRun keeps it. For ad hoc or plain rows,
                // WaitMint is whatever the row already held, and funcConvStrToDouble turns that
                // text into minutes.
                if (clsFunction.IsEmpty(varclsTaskAction.NextRun) || clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.AddMinutes(clsFunction.funcConvStrToDouble(varclsTaskAction.WaitMint, false)).ToString("yyyy-MM-ddTHH:mm:sszzz");
                }

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Inserts a new INTEGRAÇÃO task for one document on a channel, with no lookup first, set
        /// to 864 tries every 5 minutes. NextRun comes from funcGetDocQaNextRunAsync, which can
        /// hold the task back until some hours after the document was authorized. Errors are
        /// recorded as an E/9999 message that carries the exception, not through AddException.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToInterfaceAsync(Filial pclsFilial, string pDocType, string pDocKey, Channel pclsChannel, int pTimes = 3)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                TaskAction varTaskObject = new TaskAction();

                varTaskObject.Action = "INTEGRAÇÃO";
                varTaskObject.DocType = pDocType;
                varTaskObject.DocKey = pDocKey;
                varTaskObject.Channel = pclsChannel.ID;
                varTaskObject.Machine = pclsChannel.Machine;
                varTaskObject.Times = "864";
                varTaskObject.WaitMint = "5";
                varTaskObject.Filial = pclsFilial.CNPJ;
                // Filial is assigned from pclsFilial.CNPJ on the line above, so a null filial
                // throws before this call. This call itself returns now for null arguments.
                varTaskObject.NextRun = await this.funcGetDocQaNextRunAsync(pclsChannel, pclsFilial, pDocKey);

                await _clsDataTaskAction.funcInsertAsync(varTaskObject);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Returns now unless every gate passes: non-null arguments, a channel DocOutQuarHours
        /// above zero, a doc key of at least 44 characters, and a stored document. When all pass,
        /// the result is the document's authorization time plus DocOutQuarHours hours, or now if
        /// that moment has already passed. Example: DocOutQuarHours "24" and a document authorized
        /// at 08:00 on day D give a NextRun of 08:00 on day D+1 when called at 10:00 on day D.
        /// Called at 09:00 on day D+1, they give now.
        /// </summary>
        private async Task<string> funcGetDocQaNextRunAsync(Channel pclsChannel, Filial pclsFilial, string pDocKey)
        {
            string varNextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

            if (pclsChannel == null || pclsFilial == null || pDocKey == null)
            {
                return varNextRun;
            }

            // Empty or non-numeric text yields whatever funcConvStrToInt returns. Only a value
            // above zero turns the hold on.
            int varDocOutQuarHours = clsFunction.funcConvStrToInt(pclsChannel.DocOutQuarHours);

            if (varDocOutQuarHours <= 0)
            {
                return varNextRun;
            }

            if (pDocKey.Length < 44)
            {
                return varNextRun;
            }

            // The stored document is looked up by the key funcGetDFeKey derives from pDocKey, not
            // by pDocKey itself.
            string varDFeKey = clsFunction.funcGetDFeKey(pDocKey);

            var varclsDoc = await varclsDataDoc.funcGetItemByKeyAsync(pclsFilial.CNPJ, varDFeKey);

            if (varclsDoc == null)
            {
                return varNextRun;
            }

            // DtAut and HrAut are joined with a T into one string, which funcGetDateTime parses.
            var varDocAutDateTime = clsFunction.funcGetDateTime(varclsDoc.DtAut + "T" + varclsDoc.HrAut);

            var varNextRunDateTime = varDocAutDateTime.AddHours(varDocOutQuarHours);

            // The comparison is in local time, the same clock every NextRun in this class is built
            // from.
            if (DateTime.Now > varNextRunDateTime)
            {
                return varNextRun;
            }

            varNextRun = varNextRunDateTime.ToString("yyyy-MM-ddTHH:mm:sszzz");

            return varNextRun;
        }

        /// <summary>
        /// Inserts a CIENCIA-OPERACAO task for one document key, with no lookup first. Machine
        /// comes from funcDefineMachineAsync, and the task gets pTimes tries (default 240) every 60
        /// minutes with SystemAct X. Null and dummy filials return with ActionDone false. A
        /// repeated call with the same key inserts another row as far as this method goes.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToCienciaOperacaoAsync(FilialView pclsFilial, string pDocKey, string pBatchNum, int pTimes = 240)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (pclsFilial == null)
                {
                    return varclsReturnFunc;
                }

                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial))
                {
                    return varclsReturnFunc;
                }

                bool varHasFiscalServerParam = false;

                if (clsFunction.IsService)
                {
                    varHasFiscalServerParam = true;
                }

                var varMachine = await funcDefineMachineAsync(pclsFilial, pForceByServer: varHasFiscalServerParam);

                TaskAction varTaskObject = new TaskAction();

                varTaskObject.Action = "CIENCIA-OPERACAO";
                varTaskObject.DocType = "DOCUMENTO";
                varTaskObject.DocKey = pDocKey;
                varTaskObject.Channel = string.Empty;
                varTaskObject.Machine = string.Empty;
                varTaskObject.Filial = pclsFilial.CNPJ;
                varTaskObject.Machine = varMachine;
                varTaskObject.Frequency = string.Empty;
                varTaskObject.Times = pTimes.ToString();
                varTaskObject.WaitMint = "60";
                varTaskObject.BatchNum = pBatchNum;
                varTaskObject.SystemAct = "X";

                // The batch number decides NextAction: an empty batch leaves NextAction empty, and
                // any batch number gives DELONSUCESS. Every per-document insert in this class that
                // takes a batch number uses the same rule.
                if (clsFunction.IsEmpty(pBatchNum))
                {
                    varTaskObject.NextAction = string.Empty;
                }
                else
                {
                    varTaskObject.NextAction = "DELONSUCESS";
                }

                varTaskObject.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

                await _clsDataTaskAction.funcInsertAsync(varTaskObject);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Same as funcAddTaskToCienciaOperacaoAsync with action CIENCIA+DOWNLOAD, except that
        /// SystemAct is not assigned. The row keeps whatever a new TaskAction holds there.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToCienciaDownloadAsync(FilialView pclsFilial, string pDocKey, string pBatchNum, int pTimes = 240)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (pclsFilial == null)
                {
                    return varclsReturnFunc;
                }

                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial))
                {
                    return varclsReturnFunc;
                }

                bool varHasFiscalServerParam = false;

                if (clsFunction.IsService)
                {
                    varHasFiscalServerParam = true;
                }

                var varMachine = await funcDefineMachineAsync(pclsFilial, pForceByServer: varHasFiscalServerParam);

                TaskAction varTaskObject = new TaskAction();

                varTaskObject.Action = "CIENCIA+DOWNLOAD";
                varTaskObject.DocType = "DOCUMENTO";
                varTaskObject.DocKey = pDocKey;
                varTaskObject.Channel = string.Empty;
                varTaskObject.Machine = string.Empty;
                varTaskObject.Filial = pclsFilial.CNPJ;
                varTaskObject.Machine = varMachine;
                varTaskObject.Frequency = string.Empty;
                varTaskObject.Times = pTimes.ToString();
                varTaskObject.WaitMint = "60";
                varTaskObject.BatchNum = pBatchNum;

                if (clsFunction.IsEmpty(pBatchNum))
                {
                    varTaskObject.NextAction = string.Empty;
                }
                else
                {
                    varTaskObject.NextAction = "DELONSUCESS";
                }

                varTaskObject.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

                await _clsDataTaskAction.funcInsertAsync(varTaskObject);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Inserts a CONFIRM-OPERATION task for one document, with no lookup first. It can be
        /// linked to an external system through pExtSystId. The defaults are 144 tries every 30
        /// minutes. NextRun is now plus pRunAfterHours: 0 runs at once, and 2 schedules the first
        /// run two hours ahead.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToConfirmOperationAsync(FilialView pclsFilial, string pDocKey, string pExtSystId, string pBatchNum, int pRunAfterHours = 0, int pTimes = 144)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (pclsFilial == null)
                {
                    return varclsReturnFunc;
                }

                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial))
                {
                    return varclsReturnFunc;
                }

                bool varHasFiscalServerParam = false;

                if (clsFunction.IsService)
                {
                    varHasFiscalServerParam = true;
                }

                // pExtSystId only affects the machine outside a service. Under a service,
                // IsService forces an empty machine before the external system is ever read.
                var varMachine = await funcDefineMachineAsync(pclsFilial, pExtSystId, pForceByServer: varHasFiscalServerParam);

                TaskAction varTaskObject = new TaskAction();

                varTaskObject.Action = CONFIRM_DOC_ACTION;
                varTaskObject.DocType = "DOCUMENTO";
                varTaskObject.DocKey = pDocKey;
                varTaskObject.Channel = string.Empty;
                varTaskObject.Machine = string.Empty;
                varTaskObject.Filial = pclsFilial.CNPJ;
                varTaskObject.Machine = varMachine;
                varTaskObject.Frequency = string.Empty;
                varTaskObject.Times = pTimes.ToString();
                varTaskObject.WaitMint = "30";
                varTaskObject.BatchNum = pBatchNum;
                // ExtSystId is also stored on the row, so the link to the external system is kept
                // even when Machine is empty.
                varTaskObject.ExtSystId = pExtSystId;

                if (clsFunction.IsEmpty(pBatchNum))
                {
                    varTaskObject.NextAction = string.Empty;
                }
                else
                {
                    varTaskObject.NextAction = "DELONSUCESS";
                }

                // AddHours takes the int as given, so the scheduled time moves by exactly
                // pRunAfterHours from the current local time.
                varTaskObject.NextRun = DateTime.Now.AddHours(pRunAfterHours).ToString("yyyy-MM-ddTHH:mm:sszzz");

                await _clsDataTaskAction.funcInsertAsync(varTaskObject);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Inserts a DOWNLOAD-XML-WBS task for one document, with no lookup first. It gets pTimes
        /// tries (default 3) every 60 minutes, empty SystemAct and Finished, and the batch rule for
        /// NextAction. Exceptions end as an E/9999 message carrying the exception.
        /// </summary>
        public async Task<clsReturn> funcAddTasktoDownloadXmlWbsAsync(FilialView pclsFilial, string pDocKey, string pBatchNum, int pTimes = 3)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial))
                {
                    return varclsReturnFunc;
                }

                bool varHasFiscalServerParam = false;

                if (clsFunction.IsService)
                {
                    varHasFiscalServerParam = true;
                }

                var varMachine = await funcDefineMachineAsync(pclsFilial, pForceByServer: varHasFiscalServerParam);

                TaskAction varTaskObject = new TaskAction();

                varTaskObject.Action = "DOWNLOAD-XML-WBS";
                varTaskObject.DocType = "DOCUMENTO";
                varTaskObject.DocKey = pDocKey;
                varTaskObject.Channel = string.Empty;
                varTaskObject.Machine = varMachine;
                varTaskObject.Times = pTimes.ToString();
                varTaskObject.Filial = pclsFilial.CNPJ;
                varTaskObject.SystemAct = string.Empty;
                varTaskObject.WaitMint = "60";
                varTaskObject.BatchNum = pBatchNum;
                varTaskObject.Finished = string.Empty;

                if (clsFunction.IsEmpty(pBatchNum))
                {
                    varTaskObject.NextAction = string.Empty;
                }
                else
                {
                    varTaskObject.NextAction = "DELONSUCESS";
                }

                varTaskObject.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

                await _clsDataTaskAction.funcInsertAsync(varTaskObject);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Passes only the filial's CNPJ on to the string overload below, which does the work.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToDownloadWithoutManAsync(FilialView pclsFilial, string pDocKey, string pBatchNum = "")
        {
            return await this.funcAddTaskToDownloadWithoutManAsync(pclsFilial.CNPJ, pDocKey, pBatchNum);
        }
        /// <summary>
        /// Writes no task row directly. It adds the document key to a DOWNLOAD-XML-AUT batch of
        /// this filial and batch number, then asks clsBatchService to plan that batch's task
        /// request. The steps must run in this order: fetch the batch head, add the item, then
        /// plan. An error while adding returns before planning, so this call leaves no planned
        /// request.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToDownloadWithoutManAsync(string pclsFilial, string pDocKey, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsBatchService varclsBatchService = new clsBatchService();

                var varclsBatch = await varclsBatchService.funcGetBatchHeadAsync(pclsFilial, "DOWNLOAD-XML-AUT", pBatchNum, true);

                varclsReturnFunc = await varclsBatchService.funcAddItemAsync(varclsBatch, pDocKey);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // The second argument is false here and true in the status-query variant. Its
                // meaning lives in clsBatchService.
                varclsReturnFunc = await varclsBatchService.funcPlanTaskRequestAsync(varclsBatch, false);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Passes only the filial's CNPJ on to the string overload below.
        /// </summary>
        public async Task<clsReturn> funcAddTaskStatusQueryWithouManAsync(FilialView pclsFilial, string pDocKey, string pBatchNum = "")
        {
            return await this.funcAddTaskStatusQueryWithouManAsync(pclsFilial.CNPJ, pDocKey, pBatchNum);
        }
        /// <summary>
        /// Same three batch steps as the download variant, with action CONSULTA-STATUS-COMPLETA and
        /// planning called with true. An error from either step is returned as is, and ActionDone
        /// is set only when both succeed.
        /// </summary>
        public async Task<clsReturn> funcAddTaskStatusQueryWithouManAsync(string pclsFilial, string pDocKey, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsBatchService varclsBatchService = new clsBatchService();

                var varclsBatch = await varclsBatchService.funcGetBatchHeadAsync(pclsFilial, "CONSULTA-STATUS-COMPLETA", pBatchNum, true);

                varclsReturnFunc = await varclsBatchService.funcAddItemAsync(varclsBatch, pDocKey);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc = await varclsBatchService.funcPlanTaskRequestAsync(varclsBatch, true);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Inserts a CONSULTA-SISCOMEX task of type API-DUE-DATA for one key, with no lookup first,
        /// set to 3 tries every 60 minutes. Passing pComexCert true makes funcDefineMachineAsync
        /// weigh the filial's comex certificate instead of its normal one.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToSiscomexQueryDueAsync(FilialView pclsFilial, string pDockey, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial))
                {
                    return varclsReturnFunc;
                }

                bool varHasFiscalServerParam = false;

                if (clsFunction.IsService)
                {
                    varHasFiscalServerParam = true;
                }

                var varMachine = await funcDefineMachineAsync(pclsFilial, pForceByServer: varHasFiscalServerParam, pComexCert: true);

                TaskAction varTaskObject = new TaskAction();

                varTaskObject.Action = "CONSULTA-SISCOMEX";
                varTaskObject.DocType = "API-DUE-DATA";
                varTaskObject.DocKey = pDockey;
                varTaskObject.Channel = string.Empty;
                varTaskObject.Machine = varMachine;
                varTaskObject.Times = "3";
                varTaskObject.Filial = pclsFilial.CNPJ;
                varTaskObject.WaitMint = "60";
                varTaskObject.BatchNum = pBatchNum;

                if (clsFunction.IsEmpty(pBatchNum))
                {
                    varTaskObject.NextAction = string.Empty;
                }
                else
                {
                    varTaskObject.NextAction = "DELONSUCESS";
                }

                varTaskObject.SystemAct = String.Empty;
                varTaskObject.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

                await _clsDataTaskAction.funcInsertAsync(varTaskObject);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Twin of the API-DUE-DATA query with DocType API-NFE-DATA. Both write the same Action, so
        /// DocType is the only field that tells the two kinds apart.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToSiscomexQueryNFeAsync(FilialView pclsFilial, string pDocKey, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial))
                {
                    return varclsReturnFunc;
                }

                bool varHasFiscalServerParam = false;

                if (clsFunction.IsService)
                {
                    varHasFiscalServerParam = true;
                }

                var varMachine = await funcDefineMachineAsync(pclsFilial, pForceByServer: varHasFiscalServerParam, pComexCert: true);

                TaskAction varTaskObject = new TaskAction();

                varTaskObject.Action = "CONSULTA-SISCOMEX";
                varTaskObject.DocType = "API-NFE-DATA";
                varTaskObject.DocKey = pDocKey;
                varTaskObject.Channel = string.Empty;
                varTaskObject.Machine = varMachine;
                varTaskObject.Times = "3";
                varTaskObject.Filial = pclsFilial.CNPJ;
                varTaskObject.WaitMint = "60";
                varTaskObject.BatchNum = pBatchNum;

                if (clsFunction.IsEmpty(pBatchNum))
                {
                    varTaskObject.NextAction = string.Empty;
                }
                else
                {
                    varTaskObject.NextAction = "DELONSUCESS";
                }

                varTaskObject.SystemAct = string.Empty;
                varTaskObject.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

                await _clsDataTaskAction.funcInsertAsync(varTaskObject);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Removes the filial's single SITE-DUE-RANGE row. Nothing happens when no row exists.
        /// funcSyncTaskSiscomexAsync calls it when the Siscomex scan is off for the filial.
        /// </summary>
        private async Task<clsReturn> funcDeleteTaskToSiscomexScanDueRangeAsync(FilialView pclsFilial)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The four-argument lookup is given no channel or machine. The add method below
                // searches with the same four values, so both reach the same row.
                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                pclsFilial.CNPJ,
                                                                "CONSULTA-SISCOMEX",
                                                                "SITE-DUE-RANGE",
                                                                pclsFilial.CNPJ);

                if (varclsTaskAction == null)
                {
                    return varclsReturnFunc;
                }

                await _clsDataTaskAction.funcDeleteAsync(varclsTaskAction);
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Adds a recurring SITE-DUE-RANGE scan once per filial, with DocKey and Filial both set to
        /// the CNPJ and Times empty. It skips dummy filials, filials that funcIsA3CertAsync flags
        /// (called with true), and filials whose ComexScanDue is empty. An existing row is left
        /// untouched, so a changed ComexScanFrequency only reaches a row created after the old one
        /// is deleted.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToSiscomexScanDueRangeAsync(FilialView pclsFilial)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial))
                {
                    return varclsReturnFunc;
                }

                if (await clsSrvGeral.funcIsA3CertAsync(pclsFilial, true))
                {
                    return varclsReturnFunc;
                }

                if (clsFunction.IsEmpty(pclsFilial.ComexScanDue))
                {
                    return varclsReturnFunc;
                }

                bool varHasFiscalServerParam = false;

                if (clsFunction.IsService)
                {
                    varHasFiscalServerParam = true;
                }

                string varMachine = await funcDefineMachineAsync(pclsFilial, pForceByServer: varHasFiscalServerParam, pComexCert: true);

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                pclsFilial.CNPJ,
                                                                "CONSULTA-SISCOMEX",
                                                                "SITE-DUE-RANGE",
                                                                pclsFilial.CNPJ);

                if (varclsTaskAction != null)
                {
                    return varclsReturnFunc;
                }

                // Example: a ComexScanFrequency that funcGetMinutes turns into "30" or "60" is
                // replaced by "1440", while "120" stays "120". A value of 60 or below never
                // reaches the row.
                string varTotalMinutes = clsSrvGeral.funcGetMinutes(pclsFilial.ComexScanFrequency);

                if (clsFunction.funcConvStrToLong(varTotalMinutes) <= 60)
                {
                    varTotalMinutes = "1440";
                }

                varclsTaskAction = new TaskAction();

                varclsTaskAction.Action = "CONSULTA-SISCOMEX";
                varclsTaskAction.DocType = "SITE-DUE-RANGE";
                varclsTaskAction.DocKey = pclsFilial.CNPJ;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = varMachine;
                // Times is empty here, while the per-document Siscomex queries write "3".
                varclsTaskAction.Times = string.Empty;
                varclsTaskAction.Filial = pclsFilial.CNPJ;
                varclsTaskAction.Frequency = varTotalMinutes;
                varclsTaskAction.WaitMint = "65";
                varclsTaskAction.SystemAct = string.Empty;
                varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

                await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Removes one SITE-NFE-STATUS row, identified by filial text and document key. A missing
        /// row does nothing.
        /// </summary>
        public async Task<clsReturn> funcDeleteTaskToSiscomexNFeDueListScanAsync(string pFilial, string pDocKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                pFilial,
                                                                "CONSULTA-SISCOMEX",
                                                                "SITE-NFE-STATUS",
                                                                pDocKey);

                if (varclsTaskAction == null)
                {
                    return varclsReturnFunc;
                }

                await _clsDataTaskAction.funcDeleteAsync(varclsTaskAction);
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Same gates and add-once rule as the SITE-DUE-RANGE method, but with one row per document
        /// key and DocType SITE-NFE-STATUS, so a filial can hold many such rows. The frequency
        /// floor is the same: 60 minutes or less becomes 1440.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToSiscomexNFeDueListScanAsync(FilialView pclsFilial, string pDocKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial))
                {
                    return varclsReturnFunc;
                }

                if (await clsSrvGeral.funcIsA3CertAsync(pclsFilial, true))
                {
                    return varclsReturnFunc;
                }

                if (clsFunction.IsEmpty(pclsFilial.ComexScanDue))
                {
                    return varclsReturnFunc;
                }

                bool varHasFiscalServerParam = false;

                if (clsFunction.IsService)
                {
                    varHasFiscalServerParam = true;
                }

                string varMachine = await funcDefineMachineAsync(pclsFilial, pForceByServer: varHasFiscalServerParam, pComexCert: true);

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                pclsFilial.CNPJ,
                                                                "CONSULTA-SISCOMEX",
                                                                "SITE-NFE-STATUS",
                                                                pDocKey);

                if (varclsTaskAction != null)
                {
                    return varclsReturnFunc;
                }

                string varTotalMinutes = clsSrvGeral.funcGetMinutes(pclsFilial.ComexScanFrequency);

                if (clsFunction.funcConvStrToLong(varTotalMinutes) <= 60)
                {
                    varTotalMinutes = "1440";
                }

                varclsTaskAction = new TaskAction();

                varclsTaskAction.Action = "CONSULTA-SISCOMEX";
                varclsTaskAction.DocType = "SITE-NFE-STATUS";
                varclsTaskAction.DocKey = pDocKey;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = varMachine;
                varclsTaskAction.Times = string.Empty;
                varclsTaskAction.Filial = pclsFilial.CNPJ;
                varclsTaskAction.Frequency = varTotalMinutes;
                varclsTaskAction.WaitMint = "65";
                varclsTaskAction.SystemAct = string.Empty;
                varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

                await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Upserts the BATCH-REQUEST-DATA task of a batch head. The head's action is stored as
        /// DocType, and its ID as both DocKey and BatchNum. The filial is loaded from BthFilial,
        /// and a null result returns with ActionDone false. An update rewrites Times, NextAction
        /// and Finished but keeps NextRun.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToBatchRequestActionAsync(BatchHead pclsBatchHead, int pTimes = 250)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsBatchHead.BthFilial, false);

                if (varclsFilial == null)
                {
                    return varclsReturnFunc;
                }

                // pForceByServer is false here instead of clsFunction.IsService, so the
                // certificate and fiscal-server rules decide the machine even inside a service.
                string varMachine = await funcDefineMachineAsync(varclsFilial, pForceByServer: false);

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                       (pclsBatchHead.BthFilial),
                                                       "BATCH-REQUEST-DATA",
                                                       pclsBatchHead.BthAction,
                                                       pclsBatchHead.BthId,
                                                       string.Empty,
                                                       varMachine);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "BATCH-REQUEST-DATA";
                varclsTaskAction.DocType = pclsBatchHead.BthAction;
                varclsTaskAction.DocKey = pclsBatchHead.BthId;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = varMachine;
                varclsTaskAction.Times = pTimes.ToString();
                varclsTaskAction.Filial = pclsBatchHead.BthFilial;
                varclsTaskAction.BatchNum = pclsBatchHead.BthId;
                varclsTaskAction.SystemAct = string.Empty;
                varclsTaskAction.WaitMint = "5";
                // DELONSUCESS is set unconditionally here. The per-document inserts set it only
                // when a batch number is given.
                varclsTaskAction.NextAction = "DELONSUCESS";
                // Finished is cleared on insert and on update alike.
                varclsTaskAction.Finished = string.Empty;

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Mirror of the request method, with action BATCH-RESPONSE-DATA. It uses the same keys,
        /// default 250 tries, 5-minute wait and DELONSUCESS.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToBatchResponseActionAsync(BatchHead pclsBatchHead, int pTimes = 250)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsBatchHead.BthFilial, false);

                if (varclsFilial == null)
                {
                    return varclsReturnFunc;
                }

                string varMachine = await funcDefineMachineAsync(varclsFilial, pForceByServer: false);

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                     pclsBatchHead.BthFilial,
                                                     "BATCH-RESPONSE-DATA",
                                                     pclsBatchHead.BthAction,
                                                     pclsBatchHead.BthId,
                                                     string.Empty,
                                                     varMachine);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "BATCH-RESPONSE-DATA";
                varclsTaskAction.DocType = pclsBatchHead.BthAction;
                varclsTaskAction.DocKey = pclsBatchHead.BthId;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = varMachine;
                varclsTaskAction.Times = pTimes.ToString();
                varclsTaskAction.Filial = pclsBatchHead.BthFilial;
                varclsTaskAction.BatchNum = pclsBatchHead.BthId;
                varclsTaskAction.SystemAct = string.Empty;
                varclsTaskAction.WaitMint = "5";
                varclsTaskAction.NextAction = "DELONSUCESS";
                varclsTaskAction.Finished = string.Empty;

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Adds a CONSULTA-PROTOCOLO task once for a document. A row already present for the
        /// filial, document key and chosen machine makes the method return with ActionDone false.
        /// pTimes defaults to 3 with a 60-minute wait, and the batch rule sets NextAction.
        /// </summary>
        public async Task<clsReturn> funcTaskStatusQueryWebServiceAsync(FilialView pclsFilial, string pDocKey, string pBatchNum, bool pSystemAct, int pTimes = 3, bool pUptBatch = true)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial))
                {
                    return varclsReturnFunc;
                }

                bool varHasFiscalServerParam = false;

                if (clsFunction.IsService)
                {
                    varHasFiscalServerParam = true;
                }

                var varMachine = await funcDefineMachineAsync(pclsFilial, pForceByServer: varHasFiscalServerParam);

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                     pclsFilial.CNPJ,
                                                     "CONSULTA-PROTOCOLO",
                                                     "DOCUMENTO",
                                                     pDocKey,
                                                     string.Empty,
                                                     varMachine);

                if (varclsTaskAction != null)
                {
                    return varclsReturnFunc;
                }

                varclsTaskAction = new TaskAction();

                varclsTaskAction.Action = "CONSULTA-PROTOCOLO";
                varclsTaskAction.DocType = "DOCUMENTO";
                varclsTaskAction.DocKey = pDocKey;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = varMachine;
                varclsTaskAction.Times = pTimes.ToString();
                varclsTaskAction.Filial = pclsFilial.CNPJ;
                varclsTaskAction.WaitMint = "60";
                varclsTaskAction.BatchNum = pBatchNum;

                if (clsFunction.IsEmpty(pBatchNum))
                {
                    varclsTaskAction.NextAction = string.Empty;
                }
                else
                {
                    varclsTaskAction.NextAction = "DELONSUCESS";
                }

                // The only method here that takes SystemAct from its caller. The others write X,
                // write empty, or leave it unassigned.
                varclsTaskAction.SystemAct = clsFunction.funcConvBoolToStr(pSystemAct);
                varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

                await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Upserts one SOFTWARE / LICENSE task keyed by the configured user e-mail after
        /// funcFixEmail, and by machine. With no e-mail, no task is written. A service writes an
        /// empty machine and any other process writes the local name, so each workstation has its
        /// own row. Frequency is 360 and WaitMint 30, and a new row first runs ten minutes from
        /// now.
        /// </summary>
        public async Task<clsReturn> funcAddTaskActionToLicenseSyncAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsDataConfig varclsData = new clsDataConfig();

                // A null config throws when UserEmail is read and is reported as an E/9999
                // message.
                var varclsConfig = await varclsData.funcGetItemByKeyAsync(string.Empty, true);

                string varUserEmail = clsFunction.funcFixEmail(varclsConfig.UserEmail);

                if (clsFunction.IsEmpty(varUserEmail))
                {
                    return varclsReturnFunc;
                }

                string varMachine = Environment.MachineName;

                if (clsFunction.IsService)
                {
                    varMachine = string.Empty;
                }

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                string.Empty,
                                                                "SOFTWARE",
                                                                "LICENSE",
                                                                varUserEmail,
                                                                string.Empty,
                                                                varMachine);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "SOFTWARE";
                varclsTaskAction.DocType = "LICENSE";
                varclsTaskAction.DocKey = varUserEmail;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = varMachine;
                varclsTaskAction.Frequency = "360";
                varclsTaskAction.WaitMint = "30";
                varclsTaskAction.SystemAct = "X";

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcAddTaskToFixDataTableAsync(string pTable, string pSeq)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Example: table "DOC" with seq "2" gives "FIX-DATA-TABLE-DOC-2". That single
                // string serves as parameter name, Action and DocType.
                string varTaskActKey = "FIX-DATA-TABLE-" + pTable + "-" + pSeq;

                // Any non-empty value of the parameter means the fix is done. This method only
                // reads the marker and never writes it.
                var varProcessed = await _clsDataParam.funcGetAsync(varTaskActKey, true);

                if (!clsFunction.IsEmpty(varProcessed))
                {
                    return varclsReturnFunc;
                }

                // The second guard: a task row that already exists for this key means the fix is
                // still pending, so no second row is added.
                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                string.Empty,
                                                                varTaskActKey,
                                                                varTaskActKey,
                                                                string.Empty,
                                                                string.Empty,
                                                                string.Empty);

                if (varclsTaskAction != null)
                {
                    return varclsReturnFunc;
                }

                varclsTaskAction = new TaskAction();

                varclsTaskAction.Action = varTaskActKey;
                varclsTaskAction.DocType = varTaskActKey;
                varclsTaskAction.DocKey = string.Empty;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = string.Empty;
                // Frequency "0" together with NextAction FINISH marks a one-off row. The first run
                // is ten minutes from now.
                varclsTaskAction.Frequency = "0";
                varclsTaskAction.WaitMint = "30";
                varclsTaskAction.SystemAct = "X";
                varclsTaskAction.NextAction = "FINISH";
                varclsTaskAction.NextRun = DateTime.Now.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:sszzz");

                await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx.Message, varEx));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Writes a MIGRATION task for the local machine with 3 tries, a cleared Finished and the
        /// given batch number. It then adds a W/9999 message saying the task was planned for
        /// background execution.
        /// </summary>
        public async Task<clsReturn> funcCreateTaskToMigrationAsync(string pDocType, string pDocKey, string pBatchNumber)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                     string.Empty,
                                     "MIGRATION",
                                     pDocType,
                                     pDocKey,
                                     string.Empty,
                                     Environment.MachineName);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction = new TaskAction();

                varclsTaskAction.Action = "MIGRATION";
                varclsTaskAction.DocType = pDocType;
                varclsTaskAction.DocKey = pDocKey;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = Environment.MachineName;
                varclsTaskAction.Times = "3";
                varclsTaskAction.Finished = string.Empty;
                varclsTaskAction.BatchNum = pBatchNumber;

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
                // The warning is added alongside ActionDone true, so callers get both a success
                // flag and a notice to show.
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Tarefa planejada para execução em segundo plano."));
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Upserts a single global CLOUDSYNC / OBJECT / DATA-ITEM task with empty filial, channel
        /// and machine, and Frequency 60. Calling it again rewrites that same row and keeps its
        /// NextRun.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToCloudSyncObjectsAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                               string.Empty,
                                                               "CLOUDSYNC",
                                                               "OBJECT",
                                                               "DATA-ITEM",
                                                               string.Empty,
                                                               string.Empty);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "CLOUDSYNC";
                varclsTaskAction.DocType = "OBJECT";
                varclsTaskAction.DocKey = "DATA-ITEM";
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = string.Empty;
                varclsTaskAction.Frequency = "60";
                varclsTaskAction.SystemAct = "X";

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcDeleteTaskToPluginObjectsAsync(IPlugin pclsPlugin)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // DocType must be derived exactly as in funcAddTaskToPluginObjectsAsync, through
                // funcClearAllSpaces on Name. Otherwise this delete would not name the row that
                // the add stored.
                string varTaskDocType = clsFunction.funcClearAllSpaces(pclsPlugin.Name);

                await _clsDataTaskAction.funcDeleteAsync(
                                        "EXTENSION",
                                        varTaskDocType,
                                        pclsPlugin.Guid);
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        public async Task<clsReturn> funcAddTaskToPluginObjectsAsync(IPlugin pclsPlugin)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The plugin's Name is passed through funcClearAllSpaces and its Guid is used as
                // DocKey. Together with the EXTENSION action, these are the key the delete method
                // uses too.
                string varTaskDocType = clsFunction.funcClearAllSpaces(pclsPlugin.Name);

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                      string.Empty,
                                                                      "EXTENSION",
                                                                      varTaskDocType,
                                                                      pclsPlugin.Guid,
                                                                      string.Empty,
                                                                      string.Empty);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "EXTENSION";
                varclsTaskAction.DocType = varTaskDocType;
                varclsTaskAction.DocKey = pclsPlugin.Guid;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = string.Empty;

                // A TaskFrequency above zero is written as its text, for example 15 gives "15".
                // Zero or a negative value falls back to "60".
                if (pclsPlugin.TaskFrequency > 0)
                {
                    varclsTaskAction.Frequency = pclsPlugin.TaskFrequency.ToString();
                }
                else
                {
                    varclsTaskAction.Frequency = "60";
                }

                varclsTaskAction.SystemAct = string.Empty;

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Upserts a CLEARBOT / TEMPORARY / FILES task that runs every 360, with WaitMint 10.
        /// Machine is empty for a service or when funcIsFiscalServerAsync returns true, and the
        /// local name otherwise. Each workstation without a fiscal server therefore keeps its own
        /// row, while the empty-machine cases share one.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToCleanTempFilesAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            clsWorkProcService varclsWorkService = new clsWorkProcService();

            try
            {
                string varMachine = Environment.MachineName;

                // The service test runs first, so a service never awaits the fiscal-server query.
                if (clsFunction.IsService)
                {
                    varMachine = string.Empty;
                }
                else if (await varclsWorkService.funcIsFiscalServerAsync())
                {
                    varMachine = string.Empty;
                }

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                            string.Empty,
                                                            "CLEARBOT",
                                                            "TEMPORARY",
                                                            "FILES",
                                                            string.Empty,
                                                            varMachine);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "CLEARBOT";
                varclsTaskAction.DocType = "TEMPORARY";
                varclsTaskAction.DocKey = "FILES";
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = varMachine;
                varclsTaskAction.Frequency = "360";
                varclsTaskAction.WaitMint = "10";
                varclsTaskAction.SystemAct = "X";

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcDeleteTaskToBackupDatabaseAndSlfProfileAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Deletes by action BACKUP and doc type DATABASE only, with no DocKey, unlike the
                // USERDATA delete below. Which rows match is left to this funcDeleteAsync
                // overload.
                await _clsDataTaskAction.funcDeleteAsync(
                                        "BACKUP",
                                        "DATABASE");
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        public async Task<clsReturn> funcDeleteTaskToBackupSlfProfileDataAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Names the USERDATA row that funcAddTaskToBackupSlfProfileUserDataAsync writes.
                await _clsDataTaskAction.funcDeleteAsync(
                                        "BACKUP",
                                        "DATABASE",
                                        "USERDATA");
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Upserts a BACKUP / DATABASE task keyed by the database type and bound to the local
        /// machine, running every 120. It applies only when funcIsLocalDba is true and the process
        /// is not a service. A new row runs at once.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToBackupDatabaseLocalDbaAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsDbaFactory varclsFactory = new clsDbaFactory();

                // The database object is only needed for funcIsLocalDba and funcGetDbaType. The
                // using block disposes it on every return, including the early ones.
                using (intDatabase varDataBase = await varclsFactory.funcGetClassAsync())
                {
                    if (!varDataBase.funcIsLocalDba())
                    {
                        return varclsReturnFunc;
                    }

                    if (clsFunction.IsService)
                    {
                        return varclsReturnFunc;
                    }

                    string varDbaType = varDataBase.funcGetDbaType();

                    var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                        string.Empty,
                                                                        "BACKUP",
                                                                        "DATABASE",
                                                                        varDbaType,
                                                                        string.Empty,
                                                                        Environment.MachineName);

                    if (varclsTaskAction == null)
                    {
                        varclsTaskAction = new TaskAction();
                    }

                    varclsTaskAction.Action = "BACKUP";
                    varclsTaskAction.DocType = "DATABASE";
                    varclsTaskAction.DocKey = varDbaType;
                    varclsTaskAction.Channel = string.Empty;
                    varclsTaskAction.Machine = Environment.MachineName;
                    varclsTaskAction.Frequency = "120";
                    varclsTaskAction.SystemAct = "X";

                    if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                    {
                        varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                        await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                    }
                    else
                    {
                        await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                    }

                    varclsReturnFunc.ActionDone = true;
                }

                // Returns from inside the try once the using block ends. The last return below is
                // reached only through the catch.
                return varclsReturnFunc;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Upserts a REINDEX / DATABASE task keyed by database type and machine, for three kinds of
        /// database only. A service writes an empty machine and other processes write the local
        /// name. Frequency is "10080". A new row first runs one hour from now, and an existing row
        /// keeps its NextRun.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToReindexDatabaseAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            clsDbaFactory varclsFactory = new clsDbaFactory();

            try
            {
                bool varMustCreate = false;

                using (intDatabase varDataBase = await varclsFactory.funcGetClassAsync())
                {
                    string varDbaType = varDataBase.funcGetDbaType();

                    // The connection string is compared in upper case, so the Contains check
                    // below sees "EXPRESS" in any case.
                    string varTypeStr = varclsFactory.funcGetDbaCStr().ToUpper();

                    // Any one match is enough. Example: a type other than SQLSRVLOC whose
                    // connection string contains EXPRESS still qualifies through the second test.
                    if (clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varMustCreate = true;
                    }
                    else if (clsFunction.Contains(varTypeStr, "EXPRESS"))
                    {
                        varMustCreate = true;
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLLITE"))
                    {
                        varMustCreate = true;
                    }

                    if (!varMustCreate)
                    {
                        return varclsReturnFunc;
                    }

                    string varMachine = Environment.MachineName;

                    if (clsFunction.IsService)
                    {
                        varMachine = string.Empty;
                    }

                    // Same call as varDbaType above, read again and used as DocKey.
                    string varTaskDocKey = varDataBase.funcGetDbaType();

                    var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                        string.Empty,
                                                                        "REINDEX",
                                                                        "DATABASE",
                                                                        varTaskDocKey,
                                                                        string.Empty,
                                                                        varMachine);

                    if (varclsTaskAction == null)
                    {
                        varclsTaskAction = new TaskAction();
                    }

                    varclsTaskAction.Action = "REINDEX";
                    varclsTaskAction.DocType = "DATABASE";
                    varclsTaskAction.DocKey = varTaskDocKey;
                    varclsTaskAction.Channel = string.Empty;
                    varclsTaskAction.Machine = varMachine;
                    varclsTaskAction.Frequency = "10080";
                    varclsTaskAction.SystemAct = "X";

                    if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                    {
                        // The one-hour delay applies only to a new row.
                        varclsTaskAction.NextRun = DateTime.Now.AddHours(1).ToString("yyyy-MM-ddTHH:mm:sszzz");
                        await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                    }
                    else
                    {
                        await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                    }

                    varclsReturnFunc.ActionDone = true;
                }

                return varclsReturnFunc;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Same database gate and machine rule as the reindex method, but add once: an existing
        /// SHRINKDATABASE row is left untouched and ActionDone stays false.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToShrinkDatabaseAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            clsDbaFactory varclsFactory = new clsDbaFactory();

            try
            {
                bool varMustCreate = false;

                using (intDatabase varDataBase = await varclsFactory.funcGetClassAsync())
                {
                    string varDbaType = varDataBase.funcGetDbaType();

                    string varTypeStr = varclsFactory.funcGetDbaCStr().ToUpper();

                    if (clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varMustCreate = true;
                    }
                    else if (clsFunction.Contains(varTypeStr, "EXPRESS"))
                    {
                        varMustCreate = true;
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLLITE"))
                    {
                        varMustCreate = true;
                    }

                    if (!varMustCreate)
                    {
                        return varclsReturnFunc;
                    }

                    string varMachine = Environment.MachineName;

                    if (clsFunction.IsService)
                    {
                        varMachine = string.Empty;
                    }

                    string varTaskDocKey = varDataBase.funcGetDbaType();

                    var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                        string.Empty,
                                                                        "SHRINKDATABASE",
                                                                        "DATABASE",
                                                                        varTaskDocKey,
                                                                        string.Empty,
                                                                        varMachine);

                    // A found row returns at once, so a later change to the frequency or start
                    // delay below never reaches an existing row.
                    if (varclsTaskAction != null)
                    {
                        return varclsReturnFunc;
                    }

                    varclsTaskAction = new TaskAction();

                    varclsTaskAction.Action = "SHRINKDATABASE";
                    varclsTaskAction.DocType = "DATABASE";
                    varclsTaskAction.DocKey = varTaskDocKey;
                    varclsTaskAction.Channel = string.Empty;
                    varclsTaskAction.Machine = varMachine;
                    varclsTaskAction.Frequency = "21600";
                    varclsTaskAction.SystemAct = "X";
                    // A new row gets Frequency "21600" and first runs one minute from now.
                    varclsTaskAction.NextRun = DateTime.Now.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:sszzz");

                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);

                    varclsReturnFunc.ActionDone = true;
                }

                return varclsReturnFunc;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads this machine's USERDATA backup row. With pNewIfNotFound false, a missing row
        /// yields null. With true, a new TaskAction that has not been saved is returned. This
        /// method has no try, so a lookup failure reaches the caller as an exception.
        /// </summary>
        public async Task<TaskAction> funcGetTaskToBackupSlfProfileUserDataAsync(bool pNewIfNotFound)
        {
            var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                            string.Empty,
                                                            "BACKUP",
                                                            "DATABASE",
                                                            "USERDATA",
                                                            string.Empty,
                                                            Environment.MachineName);

            // A found row is always returned. Only a missing row with pNewIfNotFound false returns
            // null.
            if (varclsTaskAction == null && !pNewIfNotFound)
            {
                return null;
            }

            if (varclsTaskAction == null)
            {
                varclsTaskAction = new TaskAction();
            }

            // LastRun and NextRun pass through funcGetValue with an empty default on both found
            // and new rows.
            varclsTaskAction.LastRun = clsFunction.funcGetValue(varclsTaskAction.LastRun, string.Empty);
            varclsTaskAction.NextRun = clsFunction.funcGetValue(varclsTaskAction.NextRun, string.Empty);

            return varclsTaskAction;
        }
        /// <summary>
        /// Upserts this machine's USERDATA backup task when backup is active in the config, the
        /// database is local and the process is not a service. Frequency is funcGetMinutes of the
        /// configured BackupFrequency, so editing that setting and calling again updates the row.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToBackupSlfProfileUserDataAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsDataConfig varclsDataConfig = new clsDataConfig();

                // The config is read before the database object is created. A null config throws
                // inside the using block on the BackupActive read, and the database object is
                // still disposed.
                var varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync(string.Empty, true);

                clsDbaFactory varclsFactory = new clsDbaFactory();

                using (intDatabase varDataBase = await varclsFactory.funcGetClassAsync())
                {
                    if (clsFunction.IsEmpty(varclsConfig.BackupActive))
                    {
                        return varclsReturnFunc;
                    }

                    if (!varDataBase.funcIsLocalDba())
                    {
                        return varclsReturnFunc;
                    }

                    if (clsFunction.IsService)
                    {
                        return varclsReturnFunc;
                    }

                    var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                        string.Empty,
                                                                        "BACKUP",
                                                                        "DATABASE",
                                                                        "USERDATA",
                                                                        string.Empty,
                                                                        Environment.MachineName);

                    if (varclsTaskAction == null)
                    {
                        varclsTaskAction = new TaskAction();
                    }

                    varclsTaskAction.Action = "BACKUP";
                    varclsTaskAction.DocType = "DATABASE";
                    varclsTaskAction.DocKey = "USERDATA";
                    varclsTaskAction.Channel = string.Empty;
                    varclsTaskAction.Machine = Environment.MachineName;
                    varclsTaskAction.Frequency = clsSrvGeral.funcGetMinutes(varclsConfig.BackupFrequency);
                    varclsTaskAction.SystemAct = string.Empty;

                    if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                    {
                        // The three-hour delay is only the first-run time of a new row. An update
                        // keeps the stored NextRun.
                        varclsTaskAction.NextRun = DateTime.Now.AddHours(3).ToString("yyyy-MM-ddTHH:mm:sszzz");
                        await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                    }
                    else
                    {
                        await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                    }

                    varclsReturnFunc.ActionDone = true;
                }

                return varclsReturnFunc;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Writes a CLOUDSYNC / DATABASE / USERDATA task for the local machine, with empty
        /// Frequency and SystemAct. The gates are: backup active, BackupDestin equal to CLOUD, a
        /// local database, and a non-service process.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToSyncDataToCloudAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsDataConfig varclsDataConfig = new clsDataConfig();

                var varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync(string.Empty, true);

                clsDbaFactory varclsFactory = new clsDbaFactory();

                using (intDatabase varDataBase = await varclsFactory.funcGetClassAsync())
                {
                    if (clsFunction.IsEmpty(varclsConfig.BackupActive))
                    {
                        return varclsReturnFunc;
                    }

                    // IsEqual against the literal CLOUD. Any other destination returns without
                    // writing a task.
                    if (!clsFunction.IsEqual(varclsConfig.BackupDestin, "CLOUD"))
                    {
                        return varclsReturnFunc;
                    }

                    if (!varDataBase.funcIsLocalDba())
                    {
                        return varclsReturnFunc;
                    }

                    if (clsFunction.IsService)
                    {
                        return varclsReturnFunc;
                    }

                    var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                        string.Empty,
                                                                        "CLOUDSYNC",
                                                                        "DATABASE",
                                                                        "USERDATA",
                                                                        string.Empty,
                                                                        Environment.MachineName);

                    if (varclsTaskAction == null)
                    {
                        varclsTaskAction = new TaskAction();
                    }

                    varclsTaskAction = new TaskAction();

                    varclsTaskAction.Action = "CLOUDSYNC";
                    varclsTaskAction.DocType = "DATABASE";
                    varclsTaskAction.DocKey = "USERDATA";
                    varclsTaskAction.Channel = string.Empty;
                    varclsTaskAction.Machine = Environment.MachineName;
                    varclsTaskAction.Frequency = string.Empty;
                    varclsTaskAction.SystemAct = string.Empty;

                    if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                    {
                        varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                        await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                    }
                    else
                    {
                        await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                    }

                    varclsReturnFunc.ActionDone = true;
                }

                return varclsReturnFunc;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Upserts a CALCULATE / DATABASE / FILESIZE task for the local machine, running every
        /// 1440. It applies only to a local database outside a service, and a new row runs at once.
        /// </summary>
        public async Task<clsReturn> funcAddTaskToCalculateDbaSizeAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsDbaFactory varclsFactory = new clsDbaFactory();

                using (intDatabase varDataBase = await varclsFactory.funcGetClassAsync())
                {
                    if (!varDataBase.funcIsLocalDba())
                    {
                        return varclsReturnFunc;
                    }

                    if (clsFunction.IsService)
                    {
                        return varclsReturnFunc;
                    }

                    var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                        string.Empty,
                                                                        "CALCULATE",
                                                                        "DATABASE",
                                                                        "FILESIZE",
                                                                        string.Empty,
                                                                        Environment.MachineName);

                    if (varclsTaskAction == null)
                    {
                        varclsTaskAction = new TaskAction();
                    }

                    varclsTaskAction.Action = "CALCULATE";
                    varclsTaskAction.DocType = "DATABASE";
                    varclsTaskAction.DocKey = "FILESIZE";
                    varclsTaskAction.Channel = string.Empty;
                    varclsTaskAction.Machine = Environment.MachineName;
                    varclsTaskAction.Frequency = "1440";
                    varclsTaskAction.SystemAct = "X";

                    if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                    {
                        varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                        await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                    }
                    else
                    {
                        await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                    }

                    varclsReturnFunc.ActionDone = true;
                }

                return varclsReturnFunc;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the per-filial scan sync for each filial from funcGetListAsync(false, false), one
        /// after another. Only results that report errors are collected. ActionDone is set once the
        /// loop ends, even when some filials added errors.
        /// </summary>
        public async Task<clsReturn> funcSyncTaskToScanDocAsync(bool pHasFiscalServer)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsDataFilial varclsDataFilial = new clsDataFilial();

                var varListFilial = await varclsDataFilial.funcGetListAsync(false, false);

                foreach (var varclsFilial in varListFilial)
                {
                    // Each filial is awaited in turn, so filials are handled in list order and a
                    // slow one delays the rest.
                    var varResult = await funcSyncTaskToScanDocAsync(varclsFilial, pHasFiscalServer);

                    if (varResult.HasError)
                    {
                        varclsReturnFunc.AddRange(varResult);
                    }
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Brings one filial's scan tasks in line with its settings. For each document type it adds
        /// or deletes the BUSCA-DOCS-90-DIAS row, then does the same for the SCAN-DOCS-SAIDA rows
        /// of NFe, NFCe and CTe. This method's return holds only exceptions thrown in this method
        /// itself, such as from a null filial. ActionDone is never set here.
        /// </summary>
        public async Task<clsReturn> funcSyncTaskToScanDocAsync(FilialView pclsFilial, bool pHasFiscalServer)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The NFe rule: with no WorkProcIdent or no fiscal server, the row is deleted.
                // Otherwise it is added if GetNFeAndEvent or GetNFeOutAndEvent is set, and deleted
                // if both are empty. Example: WorkProcIdent set, pHasFiscalServer true and only
                // GetNFeOutAndEvent set gives an add.
                if (clsFunction.IsEmpty(pclsFilial.WorkProcIdent) || !pHasFiscalServer)
                {
                    await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "NFe");
                }
                else if (!(clsFunction.IsEmpty(pclsFilial.GetNFeAndEvent) && clsFunction.IsEmpty(pclsFilial.GetNFeOutAndEvent)))
                {
                    await funcAddTaskToScanDocs90DiasItemAsync(pclsFilial, "NFe");
                }
                else
                {
                    await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "NFe");
                }

                // NFCe uses the same first test but looks only at GetNFCeOutAndEvent.
                if (clsFunction.IsEmpty(pclsFilial.WorkProcIdent) || !pHasFiscalServer)
                {
                    await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "NFCe");
                }
                else if (!clsFunction.IsEmpty(pclsFilial.GetNFCeOutAndEvent))
                {
                    await funcAddTaskToScanDocs90DiasItemAsync(pclsFilial, "NFCe");
                }
                else
                {
                    await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "NFCe");
                }

                // CTe, like NFe, adds when either its inbound or its outbound flag is set.
                if (clsFunction.IsEmpty(pclsFilial.WorkProcIdent) || !pHasFiscalServer)
                {
                    await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "CTe");
                }
                else if (!(clsFunction.IsEmpty(pclsFilial.GetCTeAndEvent) && clsFunction.IsEmpty(pclsFilial.GetCTeOutAndEvent)))
                {
                    await funcAddTaskToScanDocs90DiasItemAsync(pclsFilial, "CTe");
                }
                else
                {
                    await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "CTe");
                }

                // MDFe here and NFSe below each depend on a single flag, GetMDFeAndEvent and
                // GetNFSeAndEvent.
                if (clsFunction.IsEmpty(pclsFilial.WorkProcIdent) || !pHasFiscalServer)
                {
                    await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "MDFe");
                }
                else if (!clsFunction.IsEmpty(pclsFilial.GetMDFeAndEvent))
                {
                    await funcAddTaskToScanDocs90DiasItemAsync(pclsFilial, "MDFe");
                }
                else
                {
                    await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "MDFe");
                }

                if (clsFunction.IsEmpty(pclsFilial.WorkProcIdent) || !pHasFiscalServer)
                {
                    await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "NFSe");
                }
                else if (!clsFunction.IsEmpty(pclsFilial.GetNFSeAndEvent))
                {
                    await funcAddTaskToScanDocs90DiasItemAsync(pclsFilial, "NFSe");
                }
                else
                {
                    await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "NFSe");
                }

                // CFe skips the WorkProcIdent and fiscal-server test. Its 90-day row depends only
                // on GetCFeOutAndEvent, so it can exist without a fiscal server.
                if (!clsFunction.IsEmpty(pclsFilial.GetCFeOutAndEvent))
                {
                    await funcAddTaskToScanDocs90DiasItemAsync(pclsFilial, "CFe");
                }
                else
                {
                    await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "CFe");
                }

                // Filials whose Estado equals 52 get no outbound scan rows. Any existing ones are
                // deleted by the else branches below.
                bool varIsDFeOutGoias = false;

                if (clsFunction.IsEqual(pclsFilial.Estado, "52")) //Estado de Goiás
                {
                    varIsDFeOutGoias = true;
                }

                // Outbound scans need the type's outbound flag and an Estado other than 52.
                // Example: GetNFeOutAndEvent set with Estado "35" adds the row, while the same
                // flag with Estado "52" deletes it. Unlike the 90-day rows, these do not depend on
                // WorkProcIdent or the fiscal server.
                if (!clsFunction.IsEmpty(pclsFilial.GetNFeOutAndEvent) && !varIsDFeOutGoias)
                {
                    await funcAddTaskToScanDFeOutItemAsync(pclsFilial, "NFe");
                }
                else
                {
                    await funcDeleteTaskToScanDFeOutItemAsync(pclsFilial, "NFe");
                }

                if (!clsFunction.IsEmpty(pclsFilial.GetNFCeOutAndEvent) && !varIsDFeOutGoias)
                {
                    await funcAddTaskToScanDFeOutItemAsync(pclsFilial, "NFCe");
                }
                else
                {
                    await funcDeleteTaskToScanDFeOutItemAsync(pclsFilial, "NFCe");
                }

                if (!clsFunction.IsEmpty(pclsFilial.GetCTeOutAndEvent) && !varIsDFeOutGoias)
                {
                    await funcAddTaskToScanDFeOutItemAsync(pclsFilial, "CTe");
                }
                else
                {
                    await funcDeleteTaskToScanDFeOutItemAsync(pclsFilial, "CTe");
                }
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Loops over the filial list just as the scan sync does, running the Siscomex sync for
        /// each filial and collecting only the results that report errors.
        /// </summary>
        public async Task<clsReturn> funcSyncTaskSiscomexAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsDataFilial varclsDataFilial = new clsDataFilial();

                var varListFilial = await varclsDataFilial.funcGetListAsync(false, false);

                foreach (var varclsFilial in varListFilial)
                {
                    var varResult = await funcSyncTaskSiscomexAsync(varclsFilial);

                    if (varResult.HasError)
                    {
                        varclsReturnFunc.AddRange(varResult);
                    }
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Adds the SITE-DUE-RANGE scan when the Export-Siscomex-IsActive parameter is non-empty
        /// and the filial's ComexScanDue is set, and deletes it otherwise. The add method applies
        /// further gates of its own, such as dummy filial and A3 certificate. When those stop it,
        /// an existing row is left in place rather than deleted.
        /// </summary>
        public async Task<clsReturn> funcSyncTaskSiscomexAsync(FilialView pclsFilial)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                bool varComexIsEnabled = true;
                // The parameter is read again for each filial in the loop, so a change made
                // mid-loop can affect the filials that follow.
                var varComexActive = await _clsDataParam.funcGetAsync("Export-Siscomex-IsActive", true);

                if (clsFunction.IsEmpty(varComexActive))
                {
                    varComexIsEnabled = false;
                }
                else if (clsFunction.IsEmpty(pclsFilial.ComexScanDue))
                {
                    varComexIsEnabled = false;
                }

                if (varComexIsEnabled)
                {
                    await funcAddTaskToSiscomexScanDueRangeAsync(pclsFilial);
                }
                else
                {
                    await funcDeleteTaskToSiscomexScanDueRangeAsync(pclsFilial);
                }
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Removes the 90-day scan rows of all six document types for one filial. Missing rows are
        /// skipped, and a failure for one type stays inside its helper, so the remaining types are
        /// still tried.
        /// </summary>
        public async Task<clsReturn> funcDeleteTaskToScanDocs90DiasAsync(FilialView pclsFilial)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "NFe");
                await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "NFCe");
                await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "CTe");
                await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "MDFe");
                await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "NFSe");
                await funcDeleteTaskToScanDocs90DiasItem(pclsFilial, "CFe");
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Upserts the BUSCA-DOCS-90-DIAS row for one filial and doc type. The CNPJ is used as both
        /// filial and DocKey, and the row is not bound to a machine. Dummy filials and filials that
        /// funcIsA3CertAsync flags (called with false) are skipped. An existing row takes the new
        /// Frequency but keeps its NextRun.
        /// </summary>
        private async Task<clsReturn> funcAddTaskToScanDocs90DiasItemAsync(FilialView pclsFilial, string pDocType)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            clsDataConfig varclsDataConfig = new clsDataConfig();

            clsWorkProcService varclsWorkService = new clsWorkProcService();

            try
            {
                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial))
                {
                    return varclsReturnFunc;
                }

                var varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync(string.Empty, true);

                if (await clsSrvGeral.funcIsA3CertAsync(pclsFilial, false))
                {
                    return varclsReturnFunc;
                }

                // varDocScanType keeps the text as it was read. The substitutions below change
                // only the in-memory config object, and this method does not save the config.
                string varDocScanType = clsFunction.funcGetValue(varclsConfig.DocScanType, string.Empty);

                // An empty DocScanType becomes EACH_1HOUR. SCAN_DISAB becomes EACH_1HOUR only when
                // funcHasFiscalServerAsync is true. Without a fiscal server, SCAN_DISAB goes to
                // funcGetMinutes unchanged.
                if (clsFunction.IsEmpty(varDocScanType))
                {
                    varclsConfig.DocScanType = "EACH_1HOUR";
                }
                else if (await varclsWorkService.funcHasFiscalServerAsync())
                {
                    if (clsFunction.IsEqual(varDocScanType, "SCAN_DISAB"))
                    {
                        varclsConfig.DocScanType = "EACH_1HOUR";
                    }
                }

                string varTotalMinutes = clsSrvGeral.funcGetMinutes(varclsConfig.DocScanType);

                // A floor of 65: for example "30" or "60" becomes "65", while "120" stays.
                // WaitMint is also written as 65 below.
                if (clsFunction.funcConvStrToLong(varTotalMinutes) <= 60)
                {
                    varTotalMinutes = "65";
                }

                // The lookup key matches the delete helper below exactly: CNPJ as filial, the
                // action, the doc type, CNPJ again as DocKey, and empty channel and machine.
                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                            pclsFilial.CNPJ,
                                                            "BUSCA-DOCS-90-DIAS",
                                                            pDocType,
                                                            pclsFilial.CNPJ,
                                                            string.Empty,
                                                            string.Empty);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "BUSCA-DOCS-90-DIAS";
                varclsTaskAction.DocType = pDocType;
                varclsTaskAction.DocKey = pclsFilial.CNPJ;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = string.Empty;
                varclsTaskAction.Filial = pclsFilial.CNPJ;
                varclsTaskAction.Frequency = varTotalMinutes;
                varclsTaskAction.WaitMint = "65";
                varclsTaskAction.SystemAct = string.Empty;

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// The key must stay identical to the add method's, or a disabled type would leave its row
        /// behind.
        /// </summary>
        private async Task<clsReturn> funcDeleteTaskToScanDocs90DiasItem(FilialView pclsFilial, string pDocType)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                pclsFilial.CNPJ,
                                                                "BUSCA-DOCS-90-DIAS",
                                                                pDocType,
                                                                pclsFilial.CNPJ,
                                                                string.Empty,
                                                                string.Empty);
                if (varclsTaskAction == null)
                {
                    return varclsReturnFunc;
                }

                await _clsDataTaskAction.funcDeleteAsync(varclsTaskAction);
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Upserts the SCAN-DOCS-SAIDA row for one filial and doc type, with Frequency 10 and
        /// SystemAct X. It applies the same dummy and A3 gates as the 90-day add. A new row runs at
        /// once, and an update keeps NextRun.
        /// </summary>
        private async Task<clsReturn> funcAddTaskToScanDFeOutItemAsync(FilialView pclsFilial, string pDocType)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            clsDataConfig varclsDataConfig = new clsDataConfig();

            try
            {
                if (clsSrvGeral.funcIsDummnyFilial(pclsFilial))
                {
                    return varclsReturnFunc;
                }

                var varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync(string.Empty, true);

                if (await clsSrvGeral.funcIsA3CertAsync(pclsFilial, false))
                {
                    return varclsReturnFunc;
                }

                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                    pclsFilial.CNPJ,
                                                                    "SCAN-DOCS-SAIDA",
                                                                    pDocType,
                                                                    pclsFilial.CNPJ,
                                                                    string.Empty,
                                                                    string.Empty);

                if (varclsTaskAction == null)
                {
                    varclsTaskAction = new TaskAction();
                }

                varclsTaskAction.Action = "SCAN-DOCS-SAIDA";
                varclsTaskAction.DocType = pDocType;
                varclsTaskAction.DocKey = pclsFilial.CNPJ;
                varclsTaskAction.Channel = string.Empty;
                varclsTaskAction.Machine = string.Empty;
                varclsTaskAction.Filial = pclsFilial.CNPJ;
                varclsTaskAction.Frequency = "10";
                varclsTaskAction.SystemAct = "X";

                if (clsFunction.IsEmpty(varclsTaskAction.TaskId))
                {
                    varclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    await _clsDataTaskAction.funcInsertAsync(varclsTaskAction);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Uses the same key as the add method above: CNPJ as filial and DocKey, with empty channel
        /// and machine.
        /// </summary>
        private async Task<clsReturn> funcDeleteTaskToScanDFeOutItemAsync(FilialView pclsFilial, string pDocType)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varclsTaskAction = await _clsDataTaskAction.funcGetItemByKeyAsync(
                                                                pclsFilial.CNPJ,
                                                                "SCAN-DOCS-SAIDA",
                                                                pDocType,
                                                                pclsFilial.CNPJ,
                                                                string.Empty,
                                                                string.Empty);

                if (varclsTaskAction == null)
                {
                    return varclsReturnFunc;
                }

                await _clsDataTaskAction.funcDeleteAsync(varclsTaskAction);
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Copies a user-defined task into a TAREFA-CUSTOMIZADA row. It inserts when the incoming
        /// TaskId is empty and updates the row with that TaskId otherwise. Only the fields assigned
        /// here are carried over from pTaskAction. ActionDone is never set, so callers can only
        /// read errors from the result.
        /// </summary>
        public async Task<clsReturn> funcAddTaskCustomAsync(TaskAction pTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                TaskAction varclsTask = new TaskAction();

                varclsTask.TaskId = pTaskAction.TaskId;
                varclsTask.Action = "TAREFA-CUSTOMIZADA";
                varclsTask.DocType = pTaskAction.DocType;

                // "ZALSARIA_SERVER" is stored as ".", which funcDefineMachineAsync also treats as
                // no machine named.
                if (clsFunction.IsEqual(pTaskAction.Machine, "ZALSARIA_SERVER"))
                {
                    varclsTask.Machine = ".";
                }
                else
                {
                    varclsTask.Machine = pTaskAction.Machine;
                }

                varclsTask.DocKey = pTaskAction.DocKey;
                varclsTask.CmdStr = pTaskAction.CmdStr;

                // ONETIME forces Frequency "0" and NextAction FINISH, and does not copy NextRun,
                // so the row gets whatever a new TaskAction holds there. Recurring types copy both
                // Frequency and NextRun from the caller.
                if (clsFunction.IsEqual(pTaskAction.FreqType, "ONETIME"))
                {
                    varclsTask.FreqType = pTaskAction.FreqType;
                    varclsTask.Frequency = "0";
                    varclsTask.NextAction = "FINISH";
                }
                else
                {
                    varclsTask.FreqType = pTaskAction.FreqType;
                    varclsTask.Frequency = pTaskAction.Frequency;
                    varclsTask.NextRun = pTaskAction.NextRun;
                }

                varclsTask.Times = pTaskAction.Times;
                // WaitMint is fixed at 5 for every custom task, whatever the input holds.
                varclsTask.WaitMint = "5";

                if (clsFunction.IsEmpty(varclsTask.TaskId))
                {
                    await _clsDataTaskAction.funcInsertAsync(varclsTask);
                }
                else
                {
                    await _clsDataTaskAction.funcUpdateAsync(varclsTask);
                }
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            return varclsReturnFunc;
        }

        #endregion
    }
}
