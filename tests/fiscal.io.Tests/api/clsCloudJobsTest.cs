using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using srv.fiscal.io.Integration.ApiServer;
using stubs.FiscalApi;
using stubs.S3;
using util.fiscal.io;
using Newtonsoft.Json;
using Xunit;

namespace fiscal.io.Tests.api
{
    /// <summary>
    /// The jobs of the product's cloud API, each run through clsTaskRunner on a fresh SQLite
    /// database against the stand-ins (stubs/FiscalApi, stubs/S3) started here on free ports.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsCloudJobsTest : IDisposable
    {
        /// <summary>
        /// CNPJ of the company seeded in the constructor; it also names the api/dfe folder the
        /// sample document is served from.
        /// </summary>
        private const string consCnpj = "98765432000110";
        /// <summary>
        /// Document key that funcHasXmlAsync looks up; the batch tests derive further keys from it
        /// by replacing its last two characters.
        /// </summary>
        private const string consKey = "35240112345678000195550010000012341000012345";
        /// <summary>
        /// A new folder for each test instance, so no two tests share files; it holds api, s3, work
        /// and fiscal.sqlite.
        /// </summary>
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "fio-cloud-" + Guid.NewGuid().ToString("N"));
        private readonly clsFiscalApiServer _clsApi;
        private readonly clsS3Server _clsS3;

        public clsCloudJobsTest()
        {
            // The API address ends in "/" and the S3 one does not, because the S3 address is
            // written as is into the storage JSON below.
            string varApi = "http://127.0.0.1:" + funcFreePort() + "/", varS3 = "http://127.0.0.1:" + funcFreePort();
            funcWrite("api/dfe/" + consCnpj + "/nfeProc.xml", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdf", "data", "nfeProc.xml")));
            funcWrite("api/storage/INS-T.json", "{\"InsAwsAccKey\":\"K\",\"InsAwsAccPwd\":\"P\",\"InsAwsBucket\":\"backup\",\"InsAwsServiceUrl\":\"" + varS3 + "\"}");
            Directory.CreateDirectory(Path.Combine(_Folder, "s3", "backup"));
            clsFileManager.BaseFolder = Path.Combine(_Folder, "work");
            // The last argument gets a new GUID each time, so each test instance has its own name
            // for the database.
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + Path.Combine(_Folder, "fiscal.sqlite"), "", "", "CLOUD-" + Guid.NewGuid().ToString("N"));
            (_clsApi = new clsFiscalApiServer(varApi, Path.Combine(_Folder, "api"))).Start();
            (_clsS3 = new clsS3Server(varS3, Path.Combine(_Folder, "s3"))).Start();

            // Stored before any job runs, because the API clients take their base address from
            // this parameter.
            new clsDataParameter().funcSetAsync(clsFiscalApi.consApiUrlParam, varApi).Wait();
            Configuration varclsConfig = new clsDataConfig().funcGetItemByKeyAsync("", true).Result;
            varclsConfig.InstallId = "INS-T";
            varclsConfig.ContactId = "CNT-T";
            varclsConfig.UserEmail = "fiscal@cloud.test";
            new clsDataConfig().funcUpdateAsync(varclsConfig).Wait();
            // Registered without a certificate; tests that need the company's A1 call
            // funcSetA1Async first.
            new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = consCnpj, Nome = "DESTINATARIO", Estado = "35", Environment = "1" }).Wait();
            // Storage balance (clsFunction.HasStorageSpace), as the host computes it at its start.
            new clsBalanceService().funcGetBalanceAsync(clsBalanceService.consMetStorageOpen).Wait();
        }

        /// <summary>
        /// The servers are disposed before the folder is deleted. An IOException from the delete is
        /// swallowed, so cleanup never fails a test.
        /// </summary>
        public void Dispose()
        {
            _clsApi.Dispose();
            _clsS3.Dispose();
            clsDbaFactory.funcSetDba("", "");
            try { Directory.Delete(_Folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Binding to port 0 lets the operating system pick a free port, which is read back and
        /// released. The port is free only at that moment; another process could still take it
        /// before the server binds it.
        /// </summary>
        private static int funcFreePort()
        {
            TcpListener varListener = new TcpListener(IPAddress.Loopback, 0);
            varListener.Start();
            int varPort = ((IPEndPoint)varListener.LocalEndpoint).Port;
            varListener.Stop();
            return varPort;
        }

        /// <summary>
        /// The path is relative to _Folder, for example "api/storage/INS-T.json". Missing parent
        /// folders are created and an existing file is overwritten.
        /// </summary>
        private void funcWrite(string pPath, string pText)
        {
            string varFile = Path.Combine(_Folder, pPath);
            Directory.CreateDirectory(Path.GetDirectoryName(varFile));
            File.WriteAllText(varFile, pText);
        }

        /// <summary>
        /// Each call gets a new TaskId, so tasks never collide in the table. NextRun is set one
        /// minute in the past, in a format such as "yyyy-MM-ddTHH:mm:ss-03:00", so the task is
        /// already due. The task is inserted, then run the same way as a planned task.
        /// </summary>
        private static async Task<clsReturn> funcRunAsync(TaskAction pclsTask)
        {
            pclsTask.TaskId = Guid.NewGuid().ToString("N");
            pclsTask.NextRun = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:sszzz");
            await new clsDataTaskAction().funcInsertAsync(pclsTask);
            return await funcRunStoredAsync(pclsTask);
        }

        /// <summary>
        /// The configuration is read again on each run, so changes a test made before the run (such
        /// as BackupActive) are seen by clsTaskRunner.
        /// </summary>
        private static async Task<clsReturn> funcRunStoredAsync(TaskAction pclsTask)
        {
            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            return await new clsTaskRunner(varclsConfig, new clsTraceService()).funcExecuteAsync(pclsTask);
        }

        /// <summary>The task the code planned for the batch (none planned fails the test).</summary>
        private static async Task<clsReturn> funcRunPlannedAsync(string pAction, BatchHead pclsBatch)
        {
            // Looks the task up by company, action, the batch's action and the batch id; null
            // means the code under test never planned it.
            TaskAction varclsTask = await new clsDataTaskAction().funcGetItemByKeyAsync(pclsBatch.BthFilial, pAction, pclsBatch.BthAction, pclsBatch.BthId);
            Assert.True(varclsTask != null, pAction + " não planejada");
            return await funcRunStoredAsync(varclsTask);
        }

        /// <summary>The company's A1 (README), entered through the route of POST /CERTIFICATE; answers its serial.</summary>
        private async Task<string> funcPostA1Async(string pCnpj)
        {
            // Two openssl runs in _Folder. The first makes a self-signed certificate and key for
            // the company's CNPJ; the second packs them into a.pfx with password 1234, using
            // SHA1-3DES for both key and certificate encryption. Standard error is read to the end
            // before WaitForExit, so a full pipe cannot stall the process.
            foreach (string varCmd in new[] { "req -x509 -newkey rsa:2048 -nodes -keyout a1.key -out a1.crt -days 30 -subj /CN=EMPRESA:" + pCnpj + " -addext subjectAltName=otherName:2.16.76.1.3.3;PRINTABLESTRING:" + pCnpj + " -addext certificatePolicies=2.16.76.1.2.1.51",
                "pkcs12 -export -in a1.crt -inkey a1.key -out a1.pfx -passout pass:1234 -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1" })
                using (Process varProc = Process.Start(new ProcessStartInfo("openssl", varCmd) { WorkingDirectory = _Folder, UseShellExecute = false, RedirectStandardError = true })) { varProc.StandardError.ReadToEnd(); varProc.WaitForExit(); }
            // The pfx bytes are compressed to a string by clsCompress and sent with their password
            // as the JSON body.
            string varJson = JsonConvert.SerializeObject(new { GZipCert = clsCompress.funcZipBytesToString(File.ReadAllBytes(Path.Combine(_Folder, "a1.pfx"))), Password = "1234" });
            // The request goes through clsApiRequestFactory with route POST /CERTIFICATE, the same
            // path an incoming API call takes.
            clsReturn varclsCert = await new clsApiRequestFactory().funcGetClass(null, new Channel(), new clsTraceService(), "POST", "/CERTIFICATE").funcExecuteAsync("/CERTIFICATE", varJson);
            // The response's Object value is itself JSON; its Serial entry is what the company
            // stores as its certificate.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(varclsCert.GetValue("Object"))["Serial"];
        }

        /// <summary>The recipient company gets its A1, as the README's company has.</summary>
        private async Task funcSetA1Async()
        {
            FilialView varclsFilial = await new clsDataFilial().funcGetItemByKeyAsync(consCnpj);
            // The company keeps the serial returned for its new A1 as Certificado.
            varclsFilial.Certificado = await funcPostA1Async(consCnpj);
            varclsFilial.CertifType = "A1";
            await new clsDataFilial().funcUpdateAsync(varclsFilial);
        }

        private static async Task<bool> funcHasXmlAsync()
        {
            Document varclsDoc = await new clsDataDoc().funcGetItemByKeyAsync(consCnpj, consKey);
            // HasXml is "X" only when the document's XML was stored; a missing row also counts as
            // no XML.
            return varclsDoc != null && varclsDoc.HasXml == "X";
        }

        [Fact]
        public async Task PastScan_StoresTheDocumentsOfThePaidBatchScan()
        {
            // File for batch scan BTS-T, containing the company's CNPJ.
            funcWrite("api/batchscan/BTS-T", consCnpj);
            // The scan is already at PAYMENT-DONE, so the job downloads its documents.
            await new clsDataBatchScan().funcInsertAsync(new BatchScan { BtsId = "BTS-T", BtsComIdnt = consCnpj, BtsDocType = "NFe", BtsStCode = "PAYMENT-DONE" });

            // For this action DocKey carries the batch scan id rather than a document key.
            clsReturn varclsReturn = await funcRunAsync(new TaskAction { Action = "BAIXA-DOCS-PASSADO", DocType = "NFe", DocKey = "BTS-T", Filial = consCnpj });

            Assert.False(varclsReturn.HasError, varclsReturn.funcGetAllMessageResult());
            Assert.True(await funcHasXmlAsync());
            // After the download, the scan's download percentage reads "100".
            Assert.Equal("100", (await new clsDataBatchScan().funcGetItemByKeyAsync("BTS-T")).BtsDownPerc);
        }

        [Fact]
        public async Task KeysAddedAtOnce_MakeOneBatch_WhoseResponseReadsUntilEveryKeyIsAnswered()
        {
            await funcSetA1Async();
            // Keys added at once (clsTaskManager runs due tasks in parallel) join one batch.
            var varGate = new System.Threading.ManualResetEventSlim();
            // Five keys: i = 0 gives consKey itself, and i = 1..4 replace its last two characters
            // with "01" to "04". Each task blocks on the gate, so all five are released together
            // by Set and race to add their key.
            Task[] varAdds = Enumerable.Range(0, 5).Select(i => i == 0 ? consKey : consKey.Substring(0, 42) + i.ToString("D2"))
                .Select(k => Task.Run(() => { varGate.Wait(); return new clsTaskScheduler().funcAddTaskToDownloadWithoutManAsync(consCnpj, k, ""); })).ToArray();
            varGate.Set();
            await Task.WhenAll(varAdds);
            // Single() requires that the five concurrent adds opened exactly one Fiscal batch.
            BatchHead varclsBatch = (await new clsDataBatchHead().funcGetListOpenAsync(clsDataBatchHead.enApiServer.Fiscal)).Single();
            // The cloud answers the key after the first read.
            string varDoc = Path.Combine(_Folder, "api", "dfe", consCnpj, "nfeProc.xml");
            // Until the file is moved back, the api/dfe folder holds only a .pending file for
            // consKey and no document.
            File.Move(varDoc, varDoc + ".later");
            funcWrite("api/dfe/" + consCnpj + "/" + consKey + ".pending", "");

            // The planned request posts the keys and plans the response, which reads again until every key is answered.
            clsReturn varclsRequest = await funcRunPlannedAsync("BATCH-REQUEST-DATA", varclsBatch);
            // The first response run must succeed without storing the XML; the second, after the
            // document returns, stores it.
            clsReturn varclsResponse = await funcRunPlannedAsync("BATCH-RESPONSE-DATA", varclsBatch);
            Assert.False(await funcHasXmlAsync());
            File.Move(varDoc + ".later", varDoc);
            clsReturn varclsLater = await funcRunPlannedAsync("BATCH-RESPONSE-DATA", varclsBatch);

            Assert.False(varclsRequest.HasError, varclsRequest.funcGetAllMessageResult());
            Assert.False(varclsResponse.HasError, varclsResponse.funcGetAllMessageResult());
            Assert.False(varclsLater.HasError, varclsLater.funcGetAllMessageResult());
            Assert.True(await funcHasXmlAsync());
            // Once every key is answered, no BATCH-RESPONSE-DATA task is left planned for the
            // batch.
            Assert.Null(await new clsDataTaskAction().funcGetItemByKeyAsync(consCnpj, "BATCH-RESPONSE-DATA", varclsBatch.BthAction, varclsBatch.BthId));
        }

        /// <summary>A batch of an action the service runs itself (download with manifestation) is not one of the cloud's batches.</summary>
        [Fact]
        public async Task CienciaDownloadBatch_IsRunLocallyNotByTheCloud()
        {
            // A CIENCIA+DOWNLOAD batch must get no ApiServer and must not appear among the open
            // Fiscal batches.
            BatchHead varclsBatch = await new clsBatchService().funcGetBatchHeadAsync(consCnpj, "CIENCIA+DOWNLOAD", "", true);

            Assert.True(clsFunction.IsEmpty(varclsBatch.ApiServer), varclsBatch.ApiServer);
            Assert.DoesNotContain(await new clsDataBatchHead().funcGetListOpenAsync(clsDataBatchHead.enApiServer.Fiscal), r => r.BthId == varclsBatch.BthId);
        }

        [Fact]
        public async Task BatchOfSevenKeys_IsPostedInOneRequestRun()
        {
            await funcSetA1Async();
            // Seven keys ending "01" to "07", each added as a status query for the same company.
            foreach (string varKey in Enumerable.Range(1, 7).Select(i => consKey.Substring(0, 42) + i.ToString("D2")))
                await new clsTaskScheduler().funcAddTaskStatusQueryWithouManAsync(consCnpj, varKey, "");
            BatchHead varclsBatch = (await new clsDataBatchHead().funcGetListOpenAsync(clsDataBatchHead.enApiServer.Fiscal)).Single();

            // A single request run must post all seven keys.
            clsReturn varclsRequest = await funcRunPlannedAsync("BATCH-REQUEST-DATA", varclsBatch);

            // Pages of 5 and 2: every key leaves PLANNED with the task the cloud made for it.
            Assert.False(varclsRequest.HasError, varclsRequest.funcGetAllMessageResult());
            List<BatchItem> varclsItems = await new clsDataBatchItem().funcGetListByBatchAsync(varclsBatch.BthId);
            Assert.Equal(7, varclsItems.Count);
            // Each item must be RUNNING, and the next assertion requires seven distinct task ids,
            // one per key.
            Assert.All(varclsItems, r => Assert.Equal("RUNNING", r.BtiStatus));
            Assert.Equal(7, varclsItems.Select(r => r.BtiTaskId).Distinct().Count());
        }

        [Fact]
        public async Task CloudSyncObject_PostsTheQueueAndAppliesTheItems()
        {
            // Queues an insert sync record for the FiscalApi-Url parameter, so the job has
            // something to post.
            await new clsDataGeneric().funcAddSyncAsync(new Parameter { ParScope = "", ParKey = clsFiscalApi.consApiUrlParam }, enSyncType.Insert);
            // One item for the job to apply: an insert of WebService WS-T with its address in
            // WBSADR.
            funcWrite("api/datasync/items/1.json", "{\"Action\":\"Insert\",\"Object\":\"WebService\",\"ObjKey\":\"{\\\"ID\\\":\\\"WS-T\\\"}\",\"Content\":{\"ID\":\"WS-T\",\"WBSADR\":\"http://127.0.0.1:1/ws\"}}");

            clsReturn varclsReturn = await funcRunAsync(new TaskAction { Action = "CLOUDSYNC", DocType = "OBJECT", DocKey = "DATA-ITEM" });

            Assert.False(varclsReturn.HasError, varclsReturn.funcGetAllMessageResult());
            // Exactly one file must be under datasync/posted, and it must name the queued
            // parameter.
            Assert.Contains(clsFiscalApi.consApiUrlParam, File.ReadAllText(Directory.GetFiles(Path.Combine(_Folder, "api", "datasync", "posted")).Single()));
            // The generic read returns a dictionary with lower-case column names, hence "synced"
            // and "wbsadr".
            var varParam = (IDictionary<string, object>)await new clsDataGeneric().funcGetItemAsync(new Parameter { ParScope = "", ParKey = clsFiscalApi.consApiUrlParam });
            Assert.Equal("X", varParam["synced"]);
            var varWebService = (IDictionary<string, object>)await new clsDataGeneric().funcGetItemAsync(new WebService { ID = "WS-T" });
            Assert.Equal("http://127.0.0.1:1/ws", varWebService["wbsadr"]);
        }

        [Fact]
        public async Task CloudSyncDatabase_PutsTheBackupIntoTheBucket()
        {
            // The backup is turned on with CLOUD as destination; the job reads this when it runs.
            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            varclsConfig.BackupActive = "X";
            varclsConfig.BackupDestin = "CLOUD";
            await new clsDataConfig().funcUpdateAsync(varclsConfig);
            string varSync = new clsFileManager().funcGetCloudSyncFolder();
            Directory.CreateDirectory(Path.Combine(varSync, "Database"));
            // A backup file placed in the Database folder of the cloud sync folder, for the job to
            // pick up.
            File.WriteAllText(Path.Combine(varSync, "Database", "fiscal_1.bkp"), "backup");

            clsReturn varclsReturn = await funcRunAsync(new TaskAction { Action = "CLOUDSYNC", DocType = "DATABASE", DocKey = "USERDATA" });

            Assert.False(varclsReturn.HasError, varclsReturn.funcGetAllMessageResult());
            // The zip must land under the bucket in a folder named after the configuration's ID,
            // then Database.
            Assert.Single(Directory.GetFiles(Path.Combine(_Folder, "s3", "backup", varclsConfig.ID, "Database"), "Database_*.zip"));
        }

        [Fact]
        public async Task SoftwareLicense_IsRefusedAndTheFeaturesStayLocked()
        {
            // No license is served for this installation, so the job must end with an error.
            clsReturn varclsReturn = await funcRunAsync(new TaskAction { Action = "SOFTWARE", DocType = "LICENSE", DocKey = "LICENSE" });

            Assert.True(varclsReturn.HasError);
            // After the refused license, feature MON-FUNC-540 must still read LOCK.
            Assert.Equal("LOCK", await new clsFeatureService().funcGetFeatTypeAsync("MON-FUNC-540"));
        }
        [Fact]
        public async Task ScanDocsSaida_StoresTheIssuedDocumentsOfAPayingInstallation()
        {
            const string consEmit = "12345678000195";
            // The issuing company gets a copy of the sample document under api/dfeout.
            funcWrite("api/dfeout/" + consEmit + "/nfeProc.xml", File.ReadAllText(Path.Combine(_Folder, "api", "dfe", consCnpj, "nfeProc.xml")));
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = consEmit, Nome = "EMITENTE", Estado = "35", Environment = "1", Certificado = await funcPostA1Async(consEmit), CertifType = "A1", GetNFeOutAndEvent = "X" });
            // What a paying installation holds after its licence sync and object sync.
            await new clsDataFeature((Configuration)null).funcInsertAsync(new Feature { FeatId = "540", FeatExtId = "MON-FUNC-540", FeatType = "PAYED" });
            // A pending issued-document row (model 55) for the key, so the job has something to
            // fetch.
            await new clsDataGeneric().funcInsertAsync(new ScanOutHead { Filial = consEmit, Chave = consKey }, new Dictionary<string, object> { { "Filial", consEmit }, { "Chave", consKey }, { "Model", "55" }, { "DocState", "35" } });

            clsReturn varclsReturn = await funcRunAsync(new TaskAction { Action = "SCAN-DOCS-SAIDA", DocType = "NFe", DocKey = consEmit, Filial = consEmit });

            Assert.False(varclsReturn.HasError, varclsReturn.funcGetAllMessageResult());
            // The stored document must be flagged Emitida "X", as issued by the company.
            Assert.Equal("X", (await new clsDataDoc().funcGetItemByKeyAsync(consEmit, consKey)).Emitida);
        }
    }
}
