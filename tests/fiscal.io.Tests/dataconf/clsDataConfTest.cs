/*
 * Checks the data-layer queries behind the jobs on a SQLite file of its own for each test
 * instance. xUnit builds a new instance per test, so each test gets a new file and database name.
 * Dispose closes the handle and deletes the file. funcTask builds NFe tasks with a NextRun
 * relative to now. funcDueAsync adds a due-time clause to a filter, runs it, and returns the
 * sorted ids, so each assertion compares plain text such as "T1,T3". The other tests write rows
 * through the data classes and read them back through their lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.dataconf
{
    /// <summary>
    /// The rules the jobs rest on, against a real SQLite database in a temporary file: which tasks
    /// are due, parameters per installation, a company's channels, and the web-service lookup.
    /// </summary>
    public class clsDataConfTest : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps parallel instances from sharing a file.
        /// </summary>
        private readonly string _DbaFile = Path.Combine(Path.GetTempPath(), "fiscalio-dataconf-" + Guid.NewGuid().ToString("N") + ".sqlite");
        private readonly intDatabase _clsDatabase;

        public clsDataConfTest()
        {
            // The third argument is made unique as well, so no two instances share that name.
            _clsDatabase = clsDbaFactory.funcGetClass("SQLLITE", "Data Source=" + _DbaFile, "DATACONF-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            _clsDatabase.Dispose();
            // A file that is still locked is left behind instead of failing the test.
            try { File.Delete(_DbaFile); } catch (IOException) { }
        }

        private static TaskAction funcTask(string pId, string pAction, string pFilial, string pMachine, int pMinutes, string pFinished = "")
        {
            // NextRun is text in a sortable format with the time-zone offset. The due check
            // compares it as a string.
            return new TaskAction { TaskId = pId, Action = pAction, DocType = "NFe", Filial = pFilial, Machine = pMachine, Finished = pFinished,
                NextRun = DateTime.Now.AddMinutes(pMinutes).ToString("yyyy-MM-ddTHH:mm:sszzz") };
        }

        /// <summary>The task ids a filter selects, with the due-time clause clsTaskManager adds.</summary>
        private static async Task<string> funcDueAsync(clsDataTaskAction pclsData, string pSql)
        {
            // The clause compares strings, which orders times correctly only while all values use
            // this same format and offset. For example, a task at now − 5 minutes sorts before
            // now, and one at now + 30 minutes does not.
            string varSql = string.Format("{0} AND NextRun <= '{1:yyyy-MM-ddTHH:mm:sszzz}'", pSql, DateTime.Now);
            List<TaskAction> varList = await pclsData.funcGetByFilterAsync(varSql, "NextRun ASC", 2000, 0);
            // Ids are sorted before joining, so the query's own order does not affect the
            // comparison.
            return string.Join(",", varList.Select(r => r.TaskId).OrderBy(r => r));
        }

        [Fact]
        public async Task DueTasks_PendingByCompanyWithoutScansByMachine()
        {
            clsDataTaskAction varData = new clsDataTaskAction(_clsDatabase);
            string varMe = Environment.MachineName;
            // T1 has no machine, T2 another machine, T3 a scan action on this machine, T4 is
            // finished, T5 is due in 30 minutes, T6 belongs to another company, and T7 is a backup
            // with no company.
            foreach (TaskAction varTask in new[] {
                funcTask("T1", "CONSULTA-PROTOCOLO", "11111111000191", "", -5),
                funcTask("T2", "CONSULTA-PROTOCOLO", "11111111000191", "OTHER-PC", -5),
                funcTask("T3", "BUSCA-DOCS-90-DIAS", "11111111000191", varMe, -5),
                funcTask("T4", "CONSULTA-PROTOCOLO", "11111111000191", ".", -5, "X"),
                funcTask("T5", "CONSULTA-PROTOCOLO", "11111111000191", ".", 30),
                funcTask("T6", "INTEGRAÇÃO", "22222222000191", ".", -5),
                funcTask("T7", "BACKUP", "", varMe, -5) })
            {
                await varData.funcInsertAsync(varTask);
            }

            // Server, one company: no other machine's, finished, future or other company's tasks.
            Assert.Equal("T1,T3", await funcDueAsync(varData, varData.funcGetSqlPendServer(clsDataTaskAction.enProcType.ALL) + varData.funcGetSqlStrByFilial("11111111000191")));
            // Removing the DFe scans drops T3, the BUSCA-DOCS-90-DIAS task.
            Assert.Equal("T1", await funcDueAsync(varData, varData.funcGetSqlPendServer(clsDataTaskAction.enProcType.ALL) + varData.funcGetSqlStrByFilial("11111111000191") + varData.funcGetSqlStrRemoveDFeScan()));
            // Process types split the same queue.
            Assert.Equal("T6", await funcDueAsync(varData, varData.funcGetSqlPendServer(clsDataTaskAction.enProcType.INTEGRATION)));
            Assert.Equal("T7", await funcDueAsync(varData, varData.funcGetSqlPendServer(clsDataTaskAction.enProcType.SYSTEM)));
            // Run now by action and key.
            Assert.Equal("T6", await funcDueAsync(varData, varData.funcGetSqlPendServer("INTEGRAÇÃO", "NFe", "")));
            // Local: only this machine's tasks where a fiscal server exists, also the unnamed ones where none does.
            Assert.Equal("T3,T7", await funcDueAsync(varData, varData.funcGetSqlPendLocal(clsDataTaskAction.enProcType.ALL, true)));
            Assert.Equal("T1,T3,T6,T7", await funcDueAsync(varData, varData.funcGetSqlPendLocal(clsDataTaskAction.enProcType.ALL, false)));
        }

        [Fact]
        public async Task TaskInsert_GetsIdAndIsFoundByItsKey()
        {
            clsDataTaskAction varData = new clsDataTaskAction(_clsDatabase);
            // An empty TaskId lets the insert assign one, which the next assertions read back from
            // the same object.
            TaskAction varTask = funcTask("", "CONSULTA-NSU-FALTANTE", "11111111000191", Environment.MachineName, 0);
            varTask.DocKey = "123";
            await varData.funcInsertAsync(varTask);

            Assert.False(string.IsNullOrEmpty(varTask.TaskId));
            Assert.Equal(varTask.TaskId, (await varData.funcGetItemByKeyAsync("11111111000191", "CONSULTA-NSU-FALTANTE", "NFe", "123", "", Environment.MachineName))?.TaskId);
            // Without channel and machine (the delete paths) the machine does not matter.
            Assert.NotNull(await varData.funcGetItemByKeyAsync("11111111000191", "CONSULTA-NSU-FALTANTE", "NFe", "123"));
            // Given a machine, the lookup matches it: OTHER-PC finds nothing for a row saved with
            // this machine's name.
            Assert.Null(await varData.funcGetItemByKeyAsync("11111111000191", "CONSULTA-NSU-FALTANTE", "NFe", "123", "", "OTHER-PC"));

            // The runner buffers the task, changes it and writes it: the change reaches the database.
            varData.funcSetBuffer(varTask);
            varTask.Running = "X";
            await varData.funcUpdateAsync(varTask);
            Assert.Equal("X", (await varData.funcGetItemByKeyAsync(varTask.TaskId)).Running);
        }

        [Fact]
        public async Task Parameters_ReadAndWrittenPerInstallation()
        {
            clsDataParameter varData = new clsDataParameter(_clsDatabase);
            string varKey = "DATACONF-" + Guid.NewGuid().ToString("N");

            // With the third argument true the value is stored as the shared one. A read finds it
            // while this installation has no value of its own.
            await varData.funcSetAsync(varKey, "shared", true, false);
            Assert.Equal("shared", await varData.funcGetAsync(varKey, true, false, false));   // no own value: the shared one

            // After an own value is written, a plain read returns it. A read with the second flag
            // true still returns the shared value.
            await varData.funcSetAsync(varKey, "mine", false, false);
            Assert.Equal("mine", await varData.funcGetAsync(varKey, true, false, false));
            Assert.Equal("shared", await varData.funcGetAsync(varKey, true, true, false));

            // Another installation's value is not this one's.
            string varOther = varKey + "-B";
            // A row scoped to another installation does not count for this one. The read returns
            // an empty string, not null.
            await varData.funcInsertAsync(new Parameter { ParScope = "OTHER-PC", ParKey = varOther, ParValue = "theirs" });
            Assert.Equal("", await varData.funcGetAsync(varOther, true, false, false));

            // A new counter key starts at 1, and each call adds 1.
            Assert.Equal(1, await varData.funcAddCounterAsync(varKey + "-SEQ", true));
            Assert.Equal(2, await varData.funcAddCounterAsync(varKey + "-SEQ", true));
        }

        [Fact]
        public async Task Company_ItsChannelsAndErpLinkFollowTheLinks()
        {
            string varA = "11111111000191", varB = "22222222000191";
            clsDataFilial varDataFilial = new clsDataFilial(_clsDatabase);
            await varDataFilial.funcInsertAsync(new FilialView { CNPJ = varA, Nome = "A" });
            await varDataFilial.funcInsertAsync(new FilialView { CNPJ = varB, Nome = "B" });
            // Only company A has a FilialOpen row, which is what funcIsOpen reports on.
            await new clsDataFilialOpen(_clsDatabase).funcInsertAsync(new FilialOpen { Filial = varA });

            clsDataChannel varDataChannel = new clsDataChannel(_clsDatabase);
            // S-ALL is linked to no company but has ForAllCompanies "X". R-A is a RECEIV channel
            // tied to external system ERP1.
            await varDataChannel.funcInsertAsync(new Channel { ID = "S-ALL", Proposal = "SENDER", ForAllCompanies = "X" });
            await varDataChannel.funcInsertAsync(new Channel { ID = "S-A", Proposal = "SENDER" });
            await varDataChannel.funcInsertAsync(new Channel { ID = "S-B", Proposal = "SENDER" });
            await varDataChannel.funcInsertAsync(new Channel { ID = "R-A", Proposal = "RECEIV", ExtSystId = "ERP1" });
            clsDataChannelFilial varDataLink = new clsDataChannelFilial(_clsDatabase);
            await varDataLink.funcInsertAsync(new ChannelFilial { Channel = "S-A", FilialId = varA });
            await varDataLink.funcInsertAsync(new ChannelFilial { Channel = "S-B", FilialId = varB });
            await varDataLink.funcInsertAsync(new ChannelFilial { Channel = "R-A", FilialId = varA });
            await new clsDataExtSystFilial(_clsDatabase).funcInsertAsync(new ExtSystFilial { ExtSyst = "ERP1", Filial = varA });

            FilialView varFilialA = await varDataFilial.funcGetItemByKeyAsync(varA, false);
            Assert.True(varFilialA.funcIsOpen());
            Assert.False((await varDataFilial.funcGetItemByKeyAsync(varB, false)).funcIsOpen());

            // A's active senders are S-A, through its link, and S-ALL, through the all-companies
            // flag. S-B is linked to B, and R-A is not a sender.
            List<Channel> varSenders = await varDataLink.funcGetActiveSenderListAsync(varA);
            Assert.Equal("S-A,S-ALL", string.Join(",", varSenders.Select(r => r.ID).OrderBy(r => r)));
            Assert.False(await varDataLink.funcIsActiveByFilialAsync(await varDataChannel.funcGetItemByKeyAsync("S-B"), varA));
            Assert.True(await varDataLink.funcIsActiveByFilialAsync(await varDataChannel.funcGetItemByKeyAsync("S-ALL"), varA));

            clsDataExtSystFilial varDataExt = new clsDataExtSystFilial(_clsDatabase);
            Assert.NotNull(await varDataExt.funcGetItemByKeyAsync("ERP1", varA));
            Assert.Null(await varDataExt.funcGetItemByKeyAsync("ERP1", varB));
            // Channels of an external system are found by ExtSystId, so only R-A is returned.
            Assert.Equal("R-A", string.Join(",", (await varDataChannel.funcGetListByConnectAsync("ERP1")).Select(r => r.ID)));
        }

        [Fact]
        public async Task WebService_FoundByServiceStateAndDocumentType()
        {
            clsDataWebService varData = new clsDataWebService(_clsDatabase);
            // The rows differ in state, document type and environment. Row 2 uses state "91".
            await varData.funcInsertAsync(new WebService { ID = "1", SERVIC = "NFeAutorizacao", ESTADO = "35", DOCTYP = "NFe", WBSENV = "1", WBSADR = "https://127.0.0.1/sp/autorizacao" });
            await varData.funcInsertAsync(new WebService { ID = "2", SERVIC = "NFeAutorizacao", ESTADO = "91", DOCTYP = "NFe", WBSENV = "1", WBSADR = "https://127.0.0.1/svrs/autorizacao" });
            await varData.funcInsertAsync(new WebService { ID = "3", SERVIC = "NFeAutorizacao", ESTADO = "35", DOCTYP = "NFCe", WBSENV = "1", WBSADR = "https://127.0.0.1/sp/nfce" });
            await varData.funcInsertAsync(new WebService { ID = "4", SERVIC = "NFeAutorizacao", ESTADO = "35", DOCTYP = "NFe", WBSENV = "2", WBSADR = "https://127.0.0.1/sp/homolog" });

            Assert.Equal("1", (await varData.funcGetItemAsync("NFeAutorizacao", "35", "NFe", "1"))?.ID);
            Assert.Equal("4", (await varData.funcGetItemAsync("NFeAutorizacao", "35", "NFe", "2"))?.ID);
            Assert.Equal("3", (await varData.funcGetItemAsync("NFeAutorizacao", "35", "NFCe", "1"))?.ID);
            // State 52 has no row, so the lookup falls back to row 2, the one with state "91".
            Assert.Equal("2", (await varData.funcGetItemAsync("NFeAutorizacao", "52", "NFe", "1"))?.ID);    // no row of the state: the national one
            // A service with no row at all gives null rather than a fallback.
            Assert.Null(await varData.funcGetItemAsync("NFeDistribuicaoDFe", "35", "NFe", "1"));
        }

        [Fact]
        public async Task CertificateFile_StoredAndReadBackAsBytes()
        {
            clsDataCertContent varData = new clsDataCertContent(_clsDatabase);
            // A few arbitrary bytes are enough to check that content round-trips.
            byte[] varPfx = { 0x30, 0x82, 0x00, 0xFF, 0x01 };
            await varData.funcInsertAsync(new CertContent { Serial = "ABC123", Password = "secret", Content = new MemoryStream(varPfx) });
            // A second insert with the same serial replaces the first. Afterwards one row remains,
            // holding the second password.
            await varData.funcInsertAsync(new CertContent { Serial = "ABC123", Password = "secret2", Content = new MemoryStream(varPfx) });   // replaces

            CertContent varRead = await varData.funcGetItemByKeyAsync("ABC123");
            Assert.Equal(varPfx, varRead.Content.ToArray());
            Assert.Equal("secret2", varRead.Password);
            Assert.Single(await varData.funcGetListAsync());
        }
    }
}
