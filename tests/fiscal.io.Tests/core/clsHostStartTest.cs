/*
 * Points the program at a PostgreSQL database taken from an environment variable. It first clears
 * what earlier runs left in that database, then inserts a company and imports a plug-in compiled
 * at run time. The host's main-task sync is then run twice for one work process. The test checks
 * that there is one server work process and that the company is given to it. It also checks that
 * each document type gets its 90-day search task and that the plug-in gets exactly one EXTENSION
 * task. The finally block puts the fixture's SQLite database back, because the database setting is
 * process-wide.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using NLog;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.core
{
    /// <summary>
    /// The host's start on PostgreSQL (FISCALIO_TEST_PGSQL): it registers its work process and
    /// gives the company to it, so the company's scans are registered and still there after the
    /// next main-task sync, and a plug-in stored as funcImportAsync stores one gets its EXTENSION task.
    /// </summary>
    [Collection("core")]
    public class clsHostStartTest
    {
        /// <summary>
        /// The company the test deletes and inserts again on every run, since the PostgreSQL
        /// database persists between runs.
        /// </summary>
        private const string _Cnpj = "11222333000181";

        /// <summary>
        /// Plug-in compiled by funcBuildPlugin; its task is enabled with frequency 1 and it is
        /// neither channel sender nor receiver.
        /// </summary>
        private const string _PluginSource = @"using System; using System.Reflection; using System.Runtime.InteropServices; using plugin.fiscal.io;
[assembly: Guid(""3b0f7a52-5f1e-4c2a-9d7e-2a1c5e8b9f01"")] [assembly: AssemblyTitle(""Plugin Teste"")] [assembly: AssemblyFileVersion(""1.0.0"")]
[assembly: AssemblyDescription(""teste"")] [assembly: AssemblyCompany(""teste"")]
public class clsMainClass : IPlugin
{
    public string Guid { get { return ""3b0f7a52-5f1e-4c2a-9d7e-2a1c5e8b9f01""; } }
    public string Name { get { return ""Plugin Teste""; } }
    public int TaskFrequency { get { return 1; } }
    public bool IsTaskEnabled { get { return true; } }
    public bool IsChannelSender { get { return false; } }
    public bool IsChannelReceiver { get { return false; } }
    public clsRetFunc funcExecuteTask() { return new clsRetFunc { Type = ""S"", Number = ""0000"", Message = ""ok"" }; }
    public clsRetFunc funcExecuteChannelReceiver(string pChannel) { return null; }
    public clsRetFunc funcExecuteChannelSender(string pChannel, string pFilePath) { return null; }
    public event EventOnFiscalChangedHandler EventOnFiscalChanged;
    public event EventOnTagChangedHandler EventOnTagChanged;
    public event EventGetParameterHandler EventGetParameter;
    public event EventSetParameterHandler EventSetParameter;
    public event EventSetChannelInHandler EventSetChannelIn;
}";

        /// <summary>
        /// Shared by the core collection; it gives the SQLite file to restore and the folder the
        /// plug-in is built in.
        /// </summary>
        private readonly clsCoreDbaFixture _clsFixture;

        public clsHostStartTest(clsCoreDbaFixture pclsFixture)
        {
            _clsFixture = pclsFixture;
        }

        [Fact]
        public async Task Start_OnPostgreSql_RegistersTheWorkProcKeepsTheScansAndSyncsThePlugins()
        {
            string varCStr = Environment.GetEnvironmentVariable("FISCALIO_TEST_PGSQL");
            Assert.False(string.IsNullOrEmpty(varCStr), "FISCALIO_TEST_PGSQL is not set (.ci/run sets it after starting the server)");
            // Every data class below now uses PostgreSQL until the finally block restores SQLite.
            clsDbaFactory.funcSetDba("POSTGRESQL", varCStr, "fiscalio_test", "core tests");
            try
            {
                clsDataFilial varclsDataFilial = new clsDataFilial();
                clsDataTaskAction varclsDataTask = new clsDataTaskAction();
                // Removes the server work processes, the company's tasks, every EXTENSION task and
                // the company left by earlier runs, so the Single checks below count only this
                // run.
                await new clsDataWorkProc().funcDeleteByWhereAsync<WorkProc>("srvtype = @SrvType", new { SrvType = "Server" });
                await varclsDataTask.funcDeleteByWhereAsync<TaskAction>("filial = @Filial OR action = @Action", new { Filial = _Cnpj, Action = "EXTENSION" });
                await varclsDataFilial.funcDeleteByWhereAsync<Filial>("cnpj = @CNPJ", new { CNPJ = _Cnpj });
                // NFe and CTe retrieval are both switched on, which the check for the CTe and NFe
                // search tasks below relies on.
                await varclsDataFilial.funcInsertAsync(new FilialView { CNPJ = _Cnpj, Nome = "Empresa Teste", Estado = "35", CertifType = "A1", GetNFeAndEvent = "X", GetCTeAndEvent = "X" });
                // Resets the work-process service's buffer after the rows were deleted, so the
                // service does not answer from data it held before.
                await new clsWorkProcService().funcResetBufferAsync();
                clsReturn varclsImport = await new clsPluginService().funcImportAsync(funcBuildPlugin());
                Assert.False(varclsImport.HasError, varclsImport.funcGetAllMessageResult(true));

                using (clsTaskManager varclsTaskManager = new clsTaskManager(new clsTraceService()))
                {
                    // The sync is run twice: the single work process and the two search tasks must
                    // still be there after the second run, not duplicated or removed.
                    await srv.fiscal.io.host.Program.funcSyncMainTasksAsync(LogManager.GetLogger("HostStartTest"), "FISCAL-WORK-001", varclsTaskManager);
                    await srv.fiscal.io.host.Program.funcSyncMainTasksAsync(LogManager.GetLogger("HostStartTest"), "FISCAL-WORK-001", varclsTaskManager);
                }

                WorkProc varclsWorkProc = Assert.Single(await new clsDataWorkProc().funcGetListByTypeAsync("Server"));
                // The work process registered under the name FISCAL-WORK-001 gets the Ident 001
                // and this machine's name.
                Assert.Equal(new[] { "FISCAL-WORK-001", "001", Environment.MachineName }, new[] { varclsWorkProc.Name, varclsWorkProc.Ident, varclsWorkProc.SrvName });
                Assert.Equal("001", (await varclsDataFilial.funcGetItemByKeyAsync(_Cnpj)).WorkProcIdent);
                Assert.True(await new clsWorkProcService().funcHasFiscalServerAsync() && await new clsWorkProcService().funcIsFiscalServerAsync());
                // The doc types are sorted first, so the comparison does not depend on the order
                // the list is returned in.
                Assert.Equal(new[] { "CTe", "NFe" }, (await varclsDataTask.funcGetListAsync<TaskAction>("filial = @Filial AND action = @Action", new { Filial = _Cnpj, Action = "BUSCA-DOCS-90-DIAS" })).Select(r => r.DocType).OrderBy(r => r));
                // The plug-in's task is looked up under the doc type PluginTeste.
                Assert.Single(await varclsDataTask.funcGetListByActionDocTypeChannelAsync("EXTENSION", "PluginTeste", ""));
            }
            finally
            {
                // Later core tests run in the same process and expect the fixture's SQLite file;
                // the buffer is reset again so it holds nothing from PostgreSQL.
                clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + _clsFixture.DbaFile, "fiscal", "core tests");
                await new clsWorkProcService().funcResetBufferAsync();
            }
        }

        /// <summary>The plug-in zip: MainFile.dll compiled from _PluginSource.</summary>
        private string funcBuildPlugin()
        {
            // A new folder for each build, so the zip holds only this MainFile.dll.
            string varFolder = Path.Combine(_clsFixture.Folder, "plugin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(varFolder);
            // The only reference is the assembly that holds IPlugin, which is all the plug-in
            // source uses beyond the framework.
            CompilerParameters varParams = new CompilerParameters(new[] { typeof(plugin.fiscal.io.IPlugin).Assembly.Location }, Path.Combine(varFolder, "MainFile.dll"));
            CompilerResults varResults = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(varParams, _PluginSource);
            // On a failed build the assertion message lists every compiler error.
            Assert.False(varResults.Errors.HasErrors, string.Join("; ", varResults.Errors.Cast<CompilerError>().Select(r => r.ErrorText)));
            // The zip is written beside the folder, not inside it, so it does not include itself.
            ZipFile.CreateFromDirectory(varFolder, varFolder + ".zip");
            return varFolder + ".zip";
        }
    }
}
