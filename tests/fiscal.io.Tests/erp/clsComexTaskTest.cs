/*
 * Runs the CONSULTA-SISCOMEX task types end to end. Each test gets a new SQLite program database
 * in its own temp folder, holding the company, its A1 certificate, the export NF-e, the paid
 * feature and the portal address. It then hands a TaskAction to clsTaskRunner and reads back the
 * stored DU-E header, item and remittance rows. The portal server starts lazily, once per process,
 * on a loopback port and serves one DU-E and one LPCO JSON file from a shared folder; every test
 * reuses it. Two tests instead drive the averbação path that schedules an API-DUE-DATA task, and
 * one checks that a lookup on an instance that never signed in is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using srv.fiscal.io.Integration.ApiServer;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.erp
{
    /// <summary>
    /// The CONSULTA-SISCOMEX jobs through clsTaskRunner against the export-portal stand-in
    /// (stubs/Siscomex) on a free 127.0.0.1 port: a company with an A1 certificate entered the
    /// way the program's API enters one, the portal address in Export-Siscomex-ServerUrl, and the
    /// paid DU-E control feature (MON-FUNC-315) in the database.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsComexTaskTest : IDisposable
    {
        /// <summary>
        /// The constants tie the fixtures together. CNPJ is the branch, the declarant and the
        /// exporter in the DU-E file. NFE is both the program's document and the DU-E item's NF-e.
        /// REMESSA is the remittance NF-e the assertions read back. DUE names both the JSON file
        /// and the stored header.
        /// </summary>
        private const string CNPJ = "11222333000181";
        private const string NFE = "35261211222333000181550010000004561000004560";
        private const string REMESSA = "35261211222333000181550010000004501000004508";
        private const string DUE = "26BR0000123456";
        // One portal for the run: the program keeps the portal session per certificate process-wide.
        private static readonly string _PortalFolder = Path.Combine(Path.GetTempPath(), "fiscalio-comex-portal-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lazy makes the portal start on the first test that reads _Portal.Value (in
        /// funcSetProgramAsync); it then stays up for the rest of the process. The default Lazy
        /// mode also keeps concurrent first reads to a single start.
        /// </summary>
        private static readonly Lazy<Siscomex.clsSiscomexServer> _Portal = new Lazy<Siscomex.clsSiscomexServer>(funcStartPortal);
        /// <summary>
        /// A per-instance folder: xUnit builds a new class instance for each test, so each test
        /// gets its own program files and SQLite database under it.
        /// </summary>
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "fiscalio-comex-" + Guid.NewGuid().ToString("N"));

        /// <summary>The stand-in on a free port, with one DU-E of the company (registered three days ago) and its LPCO.</summary>
        private static Siscomex.clsSiscomexServer funcStartPortal()
        {
            // Both subfolders are created before the JSON files are written, because
            // File.WriteAllText does not create missing directories.
            Directory.CreateDirectory(Path.Combine(_PortalFolder, "due"));
            Directory.CreateDirectory(Path.Combine(_PortalFolder, "lpco"));
            // The literal T10:00:00 fixes the time of day. yyyy-MM-dd takes today's date minus
            // three days, and zzz takes the local UTC offset, e.g. -03:00.
            string varDate = DateTime.Now.AddDays(-3).ToString("yyyy-MM-ddT10:00:00zzz");
            // The JSON is written with single quotes and turned into double quotes by the Replace
            // at the end. No value in it holds an apostrophe, so the swap changes only delimiters.
            // The item links NFE, its quantity and the LPCO number whose file comes next, and
            // lists REMESSA as its remittance.
            File.WriteAllText(Path.Combine(_PortalFolder, "due", DUE + ".json"), ("{'numero':'" + DUE + "','chaveAcesso':'26BR0000123456XQ','situacao':'AVERBADA_SEM_DIVERGENCIA','canal':'VERDE'," +
                "'dataCriacao':'" + varDate + "','declarante':{'numero':'" + CNPJ + "','nome':'EXPORTADORA'},'eventos':[{'evento':'Registro','data':'" + varDate + "'}]," +
                "'itens':[{'numero':'1','exportador':{'numero':'" + CNPJ + "','nome':'EXPORTADORA'},'nfe':'" + NFE + "','nfeItem':'1','cfop':'7101','quantidade':'19200.5','unidade':'KG'," +
                "'valor':'84500.00','lpco':'E2600001234','remessas':[{'nfe':'" + REMESSA + "','item':'1','quantidade':'19200.5','unidade':'KG'}]}]}").Replace('\'', '"'));
            // The LPCO situation id DEFERIDO is the value funcAssertStoredAsync expects in the
            // header's LpcoStat.
            File.WriteAllText(Path.Combine(_PortalFolder, "lpco", "E2600001234.json"), "{\"numero\":\"E2600001234\",\"situacao\":{\"id\":\"DEFERIDO\",\"descricao\":\"DEFERIDO\"},\"quantidade\":\"50000\"}");

            // Port 0 lets the OS pick a free port. The listener is stopped right after the port is
            // read, so the portal server can bind to it.
            TcpListener varFree = new TcpListener(IPAddress.Loopback, 0);
            varFree.Start();
            int varPort = ((IPEndPoint)varFree.LocalEndpoint).Port;
            varFree.Stop();
            Siscomex.clsSiscomexServer varPortal = new Siscomex.clsSiscomexServer("http://127.0.0.1:" + varPort + "/", _PortalFolder);
            varPortal.Start();
            return varPortal;
        }

        public clsComexTaskTest()
        {
            Directory.CreateDirectory(_Folder);
            // BaseFolder and the clsDbaFactory database are process-wide settings. That is why the
            // class sits in the datadocs-program-dba collection, whose classes xUnit does not run
            // in parallel.
            clsFileManager.BaseFolder = _Folder;
            // A new SQLite file inside the test folder. The last argument is unique for every test
            // instance.
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + Path.Combine(_Folder, "fiscal.sqlite"), "comex", "comex", "COMEX-" + Guid.NewGuid().ToString("N"));
            // A constructor cannot await, so it blocks on the setup. An assertion that fails
            // inside funcSetProgramAsync surfaces as a constructor exception and fails the test.
            funcSetProgramAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            // The program database setting is cleared before the folder is deleted. An IOException
            // from a file still held open is swallowed, which leaves the folder behind instead of
            // failing the test.
            clsDbaFactory.funcSetDba("", "");
            try { Directory.Delete(_Folder, true); } catch (IOException) { }
        }

        /// <summary>The company, its A1 certificate (POST /CERTIFICATE of the program's API), the NF-e, the paid feature and the portal address.</summary>
        private async Task funcSetProgramAsync()
        {
            // The PFX is read from erp/data under the test output directory. Its password 1234 is
            // used both for the API call and to read the serial below.
            byte[] varPfx = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "erp", "data", "comex-a1.pfx"));
            // The PFX bytes are compressed to a string by clsCompress and sent in the JSON body
            // together with the password. The certificate enters through the request class itself,
            // not by a direct table insert.
            clsReturn varclsCert = await new clsRequestPostCertItem(null, null, null, "/CERTIFICATE").funcExecuteAsync("",
                "{\"GZipCert\":\"" + clsCompress.funcZipBytesToString(varPfx) + "\",\"Password\":\"1234\"}");
            Assert.False(varclsCert.HasError, varclsCert.funcGetAllMessageResult());
            // The serial is read from the same PFX, so the branch's ComexCertSerial names the
            // certificate just entered.
            string varSerial = new System.Security.Cryptography.X509Certificates.X509Certificate2(varPfx, "1234").SerialNumber;

            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = CNPJ, Nome = "EXPORTADORA", ComexCertSerial = varSerial, ComexCertType = "A1", ComexScanDue = "X" });
            await new clsDataDoc().funcInsertAsync(new Document { Filial = CNPJ, Chave = NFE, EmitID = CNPJ, HasXml = "X" });
            await new clsDataFeature((Configuration)null).funcInsertAsync(new Feature { FeatId = "315", FeatExtId = clsFeatureService.consReportExpDueControl, FeatType = "PAYED" });
            // Reading _Portal.Value here starts the portal on the first test. Its address is
            // stored as the setting the program reads.
            await new clsDataParameter().funcSetAsync("Export-Siscomex-ServerUrl", _Portal.Value.Address);
        }

        private static async Task<clsReturn> funcRunAsync(string pDocType, string pDocKey)
        {
            // The task row is inserted before it runs, the way a scheduled task sits in the table.
            // DocType picks the query and DocKey is its argument: a DU-E number, an NF-e key or
            // the CNPJ, depending on the test.
            TaskAction varclsTask = new TaskAction { TaskId = Guid.NewGuid().ToString("N"), Action = "CONSULTA-SISCOMEX", DocType = pDocType, DocKey = pDocKey, Filial = CNPJ, Times = "3" };
            await new clsDataTaskAction().funcInsertAsync(varclsTask);
            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            // The runner gets the configuration read with an empty key and a new trace service,
            // and executes the one task.
            return await new clsTaskRunner(varclsConfig, new clsTraceService()).funcExecuteAsync(varclsTask);
        }

        /// <summary>The DU-E header of the company and its item on the export NF-e, with the LPCO read for it.</summary>
        private static async Task funcAssertStoredAsync(clsReturn pclsReturn)
        {
            // A warning fails the check as well, so a run that only warns without storing is not
            // taken as success.
            Assert.False(pclsReturn.HasError || pclsReturn.HasWarning, pclsReturn.funcGetAllMessageResult());
            DueHeader varclsHeader = await new clsDataDueHeader().funcGetItemByKeyAsync(CNPJ, DUE);
            Assert.Equal("26BR0000123456XQ", varclsHeader.Chave);
            Assert.Equal("DEFERIDO", varclsHeader.LpcoStat);
            // Single() requires exactly one DU-E item for the export NF-e.
            DueItem varclsItem = (await new clsDataDueItem().funcGetListByExpNFeAsync(NFE)).Single();
            Assert.Equal(DUE, varclsItem.Num);
            // The portal sends nfeItem '1', and the program stores it padded to three digits, 001.
            Assert.Equal("001", varclsItem.ExpNFeItem);
            // The remittance rows are read by the DU-E number, again exactly one.
            Assert.Equal(REMESSA, (await new clsDataDueItemRem().funcGetListByNumAsync(DUE)).Single().RemNFe);
        }

        [Fact]
        public async Task DueData_StoresTheDueByItsNumber()
        {
            // DUE-DATA takes the DU-E number itself as DocKey.
            await funcAssertStoredAsync(await funcRunAsync("DUE-DATA", DUE));
        }

        [Fact]
        public async Task ApiDueData_StoresTheDuesTheNFeIsLinkedTo()
        {
            // API-DUE-DATA takes the NF-e key and finds the DU-Es linked to it.
            await funcAssertStoredAsync(await funcRunAsync("API-DUE-DATA", NFE));
        }

        [Fact]
        public async Task SiteDueRange_StoresTheDuesOfTheCompanyAndMovesThePointer()
        {
            await funcAssertStoredAsync(await funcRunAsync("SITE-DUE-RANGE", CNPJ));
            // After the range query, the branch's ComexDuePointer is today's date in yyyy-MM-dd;
            // the DU-E three days back lies before it.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (await new clsDataFilial().funcGetItemByKeyAsync(CNPJ)).ComexDuePointer);
        }

        [Fact]
        public async Task SiteNFeStatus_StoresTheDuesListedForTheNFe()
        {
            // SITE-NFE-STATUS also keys on the NF-e.
            await funcAssertStoredAsync(await funcRunAsync("SITE-NFE-STATUS", NFE));
        }

        [Fact]
        public async Task AverbEvents_ScheduleOneNFeDueTaskForTheDocument()
        {
            // an averbação loaded with two DU-E numbers for the NF-e: the task reads the DU-Es by the NF-e key (as ApiDueData does)
            await new clsDataParameter().funcSetAsync("Export-Siscomex-QueryDue", "X");
            Document varclsDoc = await new clsDataDoc().funcGetItemByKeyAsync(CNPJ, NFE);
            // Two events carry one NF-e key with different DU-E numbers. The Single() below shows
            // they yield one task keyed by the NF-e, not one task per DU-E.
            clsReturn varclsReturn = await new srv.fiscal.io.Siscomex.clsComexAverbService().funcScheduleTaskToQueryDueOnComexAsync(new System.Collections.Generic.List<Document> { varclsDoc },
                new System.Collections.Generic.List<Event790700> { new Event790700 { Chave = NFE, nDue = DUE }, new Event790700 { Chave = NFE, nDue = "26BR0000654321" } }, "");
            Assert.False(varclsReturn.HasError, varclsReturn.funcGetAllMessageResult());

            TaskAction varclsTask = (await new clsDataTaskAction().funcGetListByActionDocTypeChannelAsync("CONSULTA-SISCOMEX", "API-DUE-DATA", "")).Single();
            Assert.Equal(NFE, varclsTask.DocKey);
        }

        [Fact]
        public async Task AverbEventsOfADownload_StoreTheItemsAndScheduleTheNFeDueTask()
        {
            // the events of a downloaded NF-e with its averbação detail row (clsDFeKeyService)
            await new clsDataParameter().funcSetAsync("Export-Siscomex-QueryDue", "X");
            // The event and its 790700 detail row with nItem 1 are saved for the NFE key, as a
            // download would save them. The parameter set just above is in place first.
            clsReturn varclsReturn = await new clsXMLNFeKey(await new clsDataConfig().funcGetItemByKeyAsync("", true), false).funcSaveEventListFromDowSec(NFE,
                new System.Collections.Generic.List<Event> { new Event { Chave = NFE, tpEvento = "790700", nSeqEvento = "1", cStat = "135" } },
                new System.Collections.Generic.List<Event790700> { new Event790700 { Chave = NFE, tpEvento = "790700", nSeqEvento = "1", nItem = "1", nDue = DUE } }, "");
            Assert.False(varclsReturn.HasError, varclsReturn.funcGetAllMessageResult());

            // The detail row is read back with nItem 001: the item number is stored padded to
            // three digits, as with the DU-E item.
            Assert.Equal(DUE, (await new clsDataEvent790700().funcGetItemByKeyAsync(new Event790700 { Chave = NFE, tpEvento = "790700", nSeqEvento = "1", nItem = "001" })).nDue);
            Assert.Equal(NFE, (await new clsDataTaskAction().funcGetListByActionDocTypeChannelAsync("CONSULTA-SISCOMEX", "API-DUE-DATA", "")).Single().DocKey);
        }

        [Fact]
        public async Task Request_WithoutSignIn_IsRefused()
        {
            FilialView varclsFilial = await new clsDataFilial().funcGetItemByKeyAsync(CNPJ);
            // The sign-in on this first instance must return no messages at all.
            clsReturn varclsSignIn = await new clsComexApi().funcConnectAsync(varclsFilial); // a signed-in instance: the address is the setting
            Assert.True(varclsSignIn.Messages.Count == 0, varclsSignIn.funcGetAllMessageResult());
            // The lookup runs on a second, new instance that never called funcConnectAsync. It
            // must end in an error whose first message contains the missing-session text.
            clsReturn varclsReturn = await new clsComexApi().funcGetDataByDocKeyLinkAsync(varclsFilial, NFE);

            Assert.True(varclsReturn.HasError);
            Assert.Contains("sem sessão válida", varclsReturn.FirstErrorMessage());
        }
    }
}
