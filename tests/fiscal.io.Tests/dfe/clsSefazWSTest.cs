/*
 * Runs the tax-authority jobs of clsTaskFunction and the related services end to end against a
 * local clsSefazServer, which answers from XML and .nsu files in a temporary folder. The
 * constructor writes the documents with the recipient CNPJ swapped for the test company, starts
 * the server on a free loopback port and points the process-wide database at a fresh SQLite file.
 * Dispose stops the server and clears that database setting. Each test calls funcSetupAsync to
 * store the webservice rows, parameters, certificate and company, usually fetches documents
 * through funcBuscaAsync, and then checks the stored documents, events, queued tasks or saved NSU
 * values. Tests rewrite or add files in the folder between calls to change what the server
 * answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using data.fiscal.io;
using fiscal.io.Tests.xml;
using SefazWS;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.dfe
{
    /// <summary>
    /// The tax-authority jobs run through clsTaskFunction, as the task runner calls them, against
    /// the SefazWS stand-in started on a free 127.0.0.1 port over a folder holding an NF-e, a CT-e,
    /// an MDF-e and an NFS-e addressed to the company (Dest), whose A1 certificate is entered
    /// through POST /CERTIFICATE.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsSefazWSTest : IDisposable
    {
        /// <summary>
        /// CNPJ of the test company. funcWrite puts it in place of clsXmlSamples.Dest in every file
        /// it writes, and funcSetupAsync stores the company under it.
        /// </summary>
        private const string Cnpj = "11444777000161";
        /// <summary>
        /// Key of the NFS-e built in the constructor; it follows the NFS prefix in the Id attribute
        /// there.
        /// </summary>
        private const string NFSeKey = "35503082212345678000195000000000001024011234567891";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, server and
        /// database file.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "fiscalio-sefazws-" + Guid.NewGuid().ToString("N"));
        private readonly string _Sefaz;
        private readonly string _Url;
        private readonly clsSefazServer _Server;
        /// <summary>
        /// One job runner serves the whole test; each call receives a fresh TaskAction from
        /// funcTask.
        /// </summary>
        private readonly clsTaskFunction _clsTask = new clsTaskFunction(new clsTraceService());

        public clsSefazWSTest()
        {
            _Sefaz = Path.Combine(_Dir, "sefaz");
            Directory.CreateDirectory(_Sefaz);
            funcWrite("nfe.xml", clsXmlSamples.NFeProc(clsXmlValidatorTest.NFeKey, "AAAA"));
            funcWrite("cte.xml", clsXmlSamples.CTeProc());
            // The company CNPJ element is inserted in front of the emitter's existing CNPJ, so
            // this MDF-e's emit element holds two CNPJ elements.
            funcWrite("mdfe.xml", clsXmlSamples.MDFeProc().Replace("<emit><CNPJ>", "<emit><CNPJ>" + Cnpj + "</CNPJ><CNPJ>"));
            // The NFS-e is built inline, with clsXmlSamples.Emit as emitter and provider and the
            // test CNPJ as taker.
            funcWrite("nfse.xml", "<NFSe xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.00\"><infNFSe Id=\"NFS" + NFSeKey + "\">"
                + "<xLocEmi>SAO PAULO</xLocEmi><nNFSe>10</nNFSe><cStat>100</cStat><dhProc>2024-01-18T09:00:00-03:00</dhProc><emit><CNPJ>" + clsXmlSamples.Emit + "</CNPJ><xNome>EMITENTE TESTE LTDA</xNome></emit>"
                + "<valores><vLiq>100.00</vLiq></valores><DPS versao=\"1.00\"><infDPS Id=\"DPS1\"><tpAmb>2</tpAmb><dhEmi>2024-01-18T08:00:00-03:00</dhEmi><prest><CNPJ>" + clsXmlSamples.Emit + "</CNPJ></prest>"
                + "<toma><CNPJ>" + Cnpj + "</CNPJ><xNome>DESTINATARIO TESTE SA</xNome></toma></infDPS></DPS></infNFSe></NFSe>");
            // Port 0 lets the system pick a free port. The listener is stopped right away and only
            // its number is kept, so the port is open again when clsSefazServer binds to the URL.
            TcpListener varPort = new TcpListener(IPAddress.Loopback, 0);
            varPort.Start();
            _Url = "http://127.0.0.1:" + ((IPEndPoint)varPort.LocalEndpoint).Port + "/";
            varPort.Stop();
            _Server = new clsSefazServer(_Url, _Sefaz);
            _Server.Start();
            // The database is a new SQLite file inside the test folder, and the last argument gets
            // a fresh suffix for each instance.
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + Path.Combine(_Dir, "fiscal.sqlite"), "", "", "SEFAZWS-" + Guid.NewGuid().ToString("N"));
            // Set for every test and reset to false in Dispose.
            clsFunction.HasStorageSpace = true;
        }

        private void funcWrite(string pFile, string pXml)
        {
            // Every file is written with clsXmlSamples.Dest replaced by the test CNPJ, so the
            // documents are addressed to the company that funcSetupAsync stores.
            File.WriteAllText(Path.Combine(_Sefaz, pFile), pXml.Replace(clsXmlSamples.Dest, Cnpj));
        }

        public void Dispose()
        {
            // The server is stopped before the folder is deleted. Calling funcSetDba with two
            // empty strings resets the database setting. An IOException on delete is ignored, so a
            // failed cleanup never fails the test.
            _Server.Dispose();
            clsDbaFactory.funcSetDba("", "");
            clsFunction.HasStorageSpace = false;
            try { Directory.Delete(_Dir, true); } catch (IOException) { }
        }

        /// <summary>The company with its certificate, the README's webservice rows and the settings for going direct.</summary>
        private async Task funcSetupAsync(string pEstado = "35")
        {
            // Each row holds service name, document type, version and identifier. All are stored
            // for ESTADO 91 and WBSENV 2, with an ID made of name plus type. NFS-e services get
            // the server URL plus their identifier as address; the others get the URL plus ws/ and
            // the service name.
            foreach (string[] varRow in new[] {
                new[] { "NFeDistribuicaoDFe", "NFe", "1.01", "distr" }, new[] { "CTeDistribuicaoDFe", "CTe", "1.00", "distr" }, new[] { "MDFeDistribuicaoDFe", "MDFe", "1.00", "distr" },
                new[] { "NfeRecepcaoEvento", "NFe", "1.00", "NFe-4.00" }, new[] { "CteRecepcaoEvento", "CTe", "4.00", "" }, new[] { "NfeConsultaProtocolo", "NFe", "4.00", "NFe-4.00" },
                new[] { "CteConsultaProtocolo", "CTe", "4.00", "" }, new[] { "MDFeConsultaMDF", "MDFe", "3.00", "" }, new[] { "DFeOutGoias", "NFe", "1.00", "" },
                new[] { "NFSeDistribuicaoDFe", "NFSe", "1.00", "nfse/DFe" }, new[] { "NFSeEventNacional", "NFSe", "1.00", "nfse" }, new[] { "NFSeDownloadNacional", "NFSe", "1.00", "nfse" } })
                await new clsDataWebService().funcInsertAsync(new WebService { ID = varRow[0] + varRow[1], SERVIC = varRow[0], ESTADO = "91", DOCTYP = varRow[1], WBSENV = "2", WBSVRS = varRow[2],
                    WBSIDN = varRow[3], WBSADR = _Url + (varRow[1] == "NFSe" ? varRow[3] : "ws/" + varRow[0]), WBSOAP = "soap12", WBSTAG = "nfeDadosMsg", WBSACT = "http://www.portalfiscal.inf.br/wsdl/" + varRow[0] });
            await new clsDataParameter().funcSetAsync("NOT-USE-DFE-WBS-API", "X");
            await new clsDataParameter().funcSetAsync("DFeScanChannel", "LOCAL");
            // The A1 certificate is read from dfe/data next to the test assembly. The password
            // 1234 is used both for the upload and for reading the serial number.
            byte[] varPfx = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dfe", "data", "a1.pfx"));
            // The certificate goes in through the /CERTIFICATE POST handler as compressed bytes in
            // a JSON body with the password. The handler is built with null for its first three
            // arguments.
            clsReturn varclsRetCert = await new srv.fiscal.io.Integration.ApiServer.clsRequestPostCertItem(null, null, null, "/CERTIFICATE")
                .funcExecuteAsync("", Newtonsoft.Json.JsonConvert.SerializeObject(new { GZipCert = clsCompress.funcZipBytesToString(varPfx), Password = "1234" }));
            Assert.False(varclsRetCert.HasError, varclsRetCert.FirstErrorMessage());
            // The company row below refers to the uploaded certificate by this serial number in
            // Certificado.
            string varSerial = new System.Security.Cryptography.X509Certificates.X509Certificate2(varPfx, "1234").SerialNumber;
            // pEstado defaults to 35, and the issued-document scan test passes 52. Every fetch and
            // first-scan flag is X, and FirstScanNFeOut is ten days before today.
            await new clsDataFilial().funcInsertAsync(new Filial { CNPJ = Cnpj, Nome = "DESTINATARIO TESTE SA", Estado = pEstado, Environment = "2", TipoDoc = "CNPJ",
                Certificado = varSerial, CertifType = "A1", GetNFeAndEvent = "X", GetCTeAndEvent = "X", GetMDFeAndEvent = "X", GetNFSeAndEvent = "X", EnableGoaisScan = "X",
                GetNFeOutAndEvent = "X", NFeInFirstScan = "X", CTeInFirstScan = "X", MDFeInFirstScan = "X", NFSeInFirstScan = "X", NFeOutFirstScan = "X", FirstScanNFeOut = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd") });
            // Runs after both the certificate upload and the company insert.
            await clsSingleCertificates.Instance.funcInitializeAsync(false);
        }

        /// <summary>
        /// Each task gets a new TaskId, is for the test company and has an empty batch number;
        /// DocKey stays empty unless a key is given.
        /// </summary>
        private TaskAction funcTask(string pAction, string pDocType, string pDocKey = "")
        {
            return new TaskAction { TaskId = Guid.NewGuid().ToString("N"), Action = pAction, DocType = pDocType, DocKey = pDocKey, Filial = Cnpj, BatchNum = "" };
        }

        /// <summary>
        /// Returns null when no document with the key is stored.
        /// </summary>
        private static async Task<Document> funcDocAsync(string pKey)
        {
            return (await new clsDataDoc().funcGetListByChaveAsync(pKey)).FirstOrDefault();
        }

        private static async Task<List<Event>> funcEventsAsync(string pKey)
        {
            return await new clsDataEvent().funcGetListByFullSqlAsync<Event>("SELECT * FROM event WHERE chave = @Chave", new { Chave = pKey });
        }

        /// <summary>
        /// Each of the four types is fetched once. Every key must then be stored, and every saved
        /// NSU must read 1.
        /// </summary>
        [Fact]
        public async Task BuscaDocs90Dias_StoresEachTypeAndNextNsu()
        {
            await funcSetupAsync();
            foreach (string varType in new[] { "NFe", "CTe", "MDFe", "NFSe" })
                await funcBuscaAsync(varType);
            foreach (string varKey in new[] { clsXmlValidatorTest.NFeKey, clsXmlSamples.CTeKey, clsXmlSamples.MDFeKey, NFSeKey })
                Assert.NotNull(await funcDocAsync(varKey));
            FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(Cnpj);
            Assert.Equal(new[] { "1", "1", "1", "1" }, new[] { varclsFilial.NSUNFe, varclsFilial.NSUCTe, varclsFilial.NSUMDFe, varclsFilial.NSUNFSe });
        }

        private async Task funcBuscaAsync(string pType)
        {
            // Runs the 90-day fetch for one document type and fails the test with the first error
            // message.
            clsReturn varclsRet = await _clsTask.funcBuscaDoc90DiasAsync(funcTask("BUSCA-DOCS-90-DIAS", pType));
            Assert.False(varclsRet.HasError, varclsRet.FirstErrorMessage());
        }

        private static void funcAssertOk(clsReturn pclsRet, string pStat)
        {
            Assert.False(pclsRet.HasError, pclsRet.FirstErrorMessage());
            // The status number must appear among the returned messages; when it does not, the
            // first message is shown.
            Assert.True(pclsRet.funcHasNumber(pStat), pclsRet.FirstMessage());
        }

        [Fact]
        public async Task ConsultaNsuFaltante_FetchesTheGapLater()
        {
            // A .nsu file holds one NSU;file line per entry. In the NF-e list, NSU 2 names
            // cce.xml, which is written only later. In the MDF-e and CT-e lists, NSU 1 and NSU 2
            // name files that are never written.
            funcWrite("canc.xml", clsXmlSamples.NFeEventProc());
            funcWrite("nfe-" + Cnpj + ".nsu", "1;nfe.xml\n2;cce.xml\n3;canc.xml\n");
            funcWrite("mdfe-" + Cnpj + ".nsu", "1;old.xml\n2;gone.xml\n3;mdfe.xml\n");
            funcWrite("cte-" + Cnpj + ".nsu", "1;old.xml\n2;gone.xml\n3;cte.xml\n");
            await funcSetupAsync();
            await funcBuscaAsync("NFe");
            // After the NF-e fetch, the gap at NSU 2 must be queued as a CONSULTA-NSU-FALTANTE
            // task keyed by company, action, type and NSU, and the saved NF-e NSU must be 3.
            TaskAction varclsTask = await new clsDataTaskAction().funcGetItemByKeyAsync(Cnpj, "CONSULTA-NSU-FALTANTE", "NFe", "2");
            Assert.NotNull(varclsTask);
            Assert.Equal("3", (await clsSrvGeral.funcGetFilialAsync(Cnpj)).NSUNFe);
            // cce.xml is made from the cancellation sample with its event type and text changed,
            // and it is written only now, so the queued task finds it when it runs.
            funcWrite("cce.xml", clsXmlSamples.NFeEventProc().Replace("110111", "110110").Replace("Cancelamento", "Carta de Correcao"));
            clsReturn varclsRet = await _clsTask.funcConsultaNsuNumberAsync(varclsTask);
            Assert.False(varclsRet.HasError, varclsRet.FirstErrorMessage());
            Assert.Contains(await funcEventsAsync(clsXmlValidatorTest.NFeKey), r => r.tpEvento == "110110");

            // The MDF-e and CT-e walks from NSU 1 step over the gap at 2 (queued to be asked again), and the next walk fetches 3;
            // the NF-e walk from 3 steps over 4 and fetches 5.
            FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(Cnpj);
            // pWalk is run twice before any check. pSavedNsu picks the filial field to compare
            // with pNext, and pGap is the NSU that must have been queued.
            async Task funcWalkPastGapAsync(Func<Task<clsReturn>> pWalk, Func<FilialView, string> pSavedNsu, string pDocType, string pGap, string pNext)
            {
                for (int varRun = 0; varRun < 2; varRun++)
                    Assert.False((await pWalk()).HasError);
                Assert.Equal(pNext, pSavedNsu(await clsSrvGeral.funcGetFilialAsync(Cnpj)));
                Assert.NotNull(await new clsDataTaskAction().funcGetItemByKeyAsync(Cnpj, "CONSULTA-NSU-FALTANTE", pDocType, pGap));
            }
            // The in-memory filial gets MDF-e NSU 1, so the walk starts before the gap; the
            // consulter is built from this object.
            varclsFilial.NSUMDFe = "1";
            await funcWalkPastGapAsync(() => new clsMDFeConsNsu(varclsFilial).funcExecuteAsync(""), r => r.NSUMDFe, "MDFe", "2", "3");
            Assert.NotNull(await funcDocAsync(clsXmlSamples.MDFeKey));
            varclsFilial.NSUCTe = "1";
            await funcWalkPastGapAsync(() => new clsCTeConsNsu(varclsFilial).funcExecuteAsync(""), r => r.NSUCTe, "CTe", "2", "3");
            Assert.NotNull(await funcDocAsync(clsXmlSamples.CTeKey));
            // Appends NSU 4, which names a file never written, and NSU 5, which names nfe.xml. The
            // NF-e walk starts from the NSUNFe that varclsFilial holds.
            File.AppendAllText(Path.Combine(_Sefaz, "nfe-" + Cnpj + ".nsu"), "4;gone.xml\n5;nfe.xml\n");
            await funcWalkPastGapAsync(() => new clsNFeConsNsu(varclsFilial).funcExecuteAsync(""), r => r.NSUNFe, "NFe", "4", "5");
        }

        [Fact]
        public async Task Validator_SavesAChangedXmlError()
        {
            await funcSetupAsync();
            await funcBuscaAsync("CTe");
            Document varclsDoc = await funcDocAsync(clsXmlSamples.CTeKey);
            // A different error value is stored first, so the check below shows that the validator
            // replaced it.
            varclsDoc.XmlError = "9999";
            await new clsDataDoc().funcUpdateAsync(varclsDoc);
            clsReturn varclsRet = await new clsValidatorService().funcExecuteAsync(new List<Document> { await funcDocAsync(clsXmlSamples.CTeKey) });
            Assert.False(varclsRet.HasError, varclsRet.FirstErrorMessage());
            // The stored CT-e is unsigned: the validators find 0020, which replaces the stale value.
            Assert.Equal("0020", (await funcDocAsync(clsXmlSamples.CTeKey)).XmlError);
        }

        [Fact]
        public async Task CienciaThenConfirm_AreRegisteredAndStored()
        {
            await funcSetupAsync();
            await funcBuscaAsync("NFe");
            // Both events go to the same NF-e in this order, and each must return 135; both event
            // types must then be stored with that cStat.
            funcAssertOk(await _clsTask.funcCienciaOperacaoXmlAsync(funcTask("CIENCIA-OPERACAO", "NFe", clsXmlValidatorTest.NFeKey)), "135");
            funcAssertOk(await _clsTask.funcConfirmacaoOperacaoAsync(funcTask("CONFIRM-OPERATION", "NFe", clsXmlValidatorTest.NFeKey)), "135");
            List<Event> varEvents = await funcEventsAsync(clsXmlValidatorTest.NFeKey);
            Assert.Contains(varEvents, r => r.tpEvento == "210210" && r.cStat == "135");
            Assert.Contains(varEvents, r => r.tpEvento == "210200" && r.cStat == "135");
        }

        [Fact]
        public async Task CienciaDownload_StoresTheWholeNFe()
        {
            await funcSetupAsync();
            await funcBuscaAsync("NFe");
            // After the fetch, HasXml is empty for the NF-e. The download job must return 138 and
            // set it to X.
            Assert.True(clsFunction.IsEmpty((await funcDocAsync(clsXmlValidatorTest.NFeKey)).HasXml));
            funcAssertOk(await _clsTask.funcCienciaDownloadXmlAsync(funcTask("CIENCIA+DOWNLOAD", "NFe", clsXmlValidatorTest.NFeKey)), "138");
            Assert.Equal("X", (await funcDocAsync(clsXmlValidatorTest.NFeKey)).HasXml);
        }

        [Fact]
        public async Task DownloadXmlWbs_StoresTheWholeXmlOfASummary()
        {
            await funcSetupAsync();
            await funcBuscaAsync("NFe");
            // An event file is written from the event sample with its type changed to 210210 and
            // the emitter CNPJ replaced by the company's, before the download job runs.
            funcWrite("ciencia.xml", clsXmlSamples.NFeEventProc().Replace("110111", "210210").Replace("<CNPJ>" + clsXmlSamples.Emit, "<CNPJ>" + Cnpj));
            funcAssertOk(await _clsTask.funcDownloadXmlAsync(funcTask("DOWNLOAD-XML-WBS", "NFe", clsXmlValidatorTest.NFeKey)), "138");
            Assert.Equal("X", (await funcDocAsync(clsXmlValidatorTest.NFeKey)).HasXml);
        }

        [Fact]
        public async Task ConsultaProtocolo_SetsCancelledAfterTheCancellation()
        {
            await funcSetupAsync();
            await funcBuscaAsync("NFe");
            // The cancellation event is written after the fetch, so it is in the folder when the
            // status query runs. The query must return 101, and the document is then stored with
            // cStat 101 and Canceled X.
            funcWrite("canc.xml", clsXmlSamples.NFeEventProc());
            funcAssertOk(await _clsTask.funcConsultaDocStatusAsync(funcTask("CONSULTA-PROTOCOLO", "NFe", clsXmlValidatorTest.NFeKey)), "101");
            Document varclsDoc = await funcDocAsync(clsXmlValidatorTest.NFeKey);
            Assert.Equal("101", varclsDoc.cStat);
            Assert.Equal("X", varclsDoc.Canceled);
        }

        [Fact]
        public async Task CTeDesacordo_IsRegisteredAndStored()
        {
            await funcSetupAsync();
            await funcBuscaAsync("CTe");
            FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(Cnpj);
            // The event comes from clsEventTemplate for the CT-e key with type 610110, gets an
            // xObs text, and is sent with the stored document through clsEventService.
            Event varclsEvent = await new clsEventTemplate().GetAsync(varclsFilial, clsXmlSamples.CTeKey, "610110", "Sefaz");
            varclsEvent.xObs = "Mercadoria nao recebida no destino";
            funcAssertOk(await new clsEventService().funcExecuteAsync(await funcDocAsync(clsXmlSamples.CTeKey), varclsEvent), "135");
            Assert.Contains(await funcEventsAsync(clsXmlSamples.CTeKey), r => r.tpEvento == "610110" && r.cStat == "135");
        }

        [Fact]
        public async Task NFSeManifestation_IsRegisteredAndStored()
        {
            await funcSetupAsync();
            await funcBuscaAsync("NFSe");
            FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(Cnpj);
            // Same path as the CT-e event with type 203202; only the stored event type is checked,
            // not its cStat.
            Event varclsEvent = await new clsEventTemplate().GetAsync(varclsFilial, NFSeKey, "203202", "Sefaz");
            funcAssertOk(await new clsEventService().funcExecuteAsync(await funcDocAsync(NFSeKey), varclsEvent), "135");
            Assert.Contains(await funcEventsAsync(NFSeKey), r => r.tpEvento == "203202");
        }

        [Fact]
        public async Task Event_OnAKeyTheAuthorityDoesNotHold_IsRejectedAndNotStored()
        {
            await funcSetupAsync();
            await funcBuscaAsync("NFe");
            // nfe.xml is deleted after the fetch, so the server no longer holds the key. The event
            // must come back with 494, and no 210210 event may be stored.
            File.Delete(Path.Combine(_Sefaz, "nfe.xml"));
            clsReturn varclsRet = await _clsTask.funcCienciaOperacaoXmlAsync(funcTask("CIENCIA-OPERACAO", "NFe", clsXmlValidatorTest.NFeKey));
            Assert.True(varclsRet.funcHasNumber("494"), varclsRet.FirstMessage());
            Assert.DoesNotContain(await funcEventsAsync(clsXmlValidatorTest.NFeKey), r => r.tpEvento == "210210");
        }

        [Fact]
        public async Task ScanDocsSaida_Goias_StoresTheIssuedKeys()
        {
            const string varKey = "52241211444777000161550010000012341000012346";
            // The emitter is replaced by the company CNPJ and dhEmi is set to today, after the
            // FirstScanNFeOut date that funcSetupAsync places ten days back.
            funcWrite("nfe.xml", clsXmlSamples.NFeProc(varKey, "AAAA").Replace(clsXmlSamples.Emit, Cnpj).Replace("<dhEmi>2024-01-15", "<dhEmi>" + DateTime.Today.ToString("yyyy-MM-dd")));
            await funcSetupAsync("52");
            // A paying installation: its feature, its synced ids and its credits, as the cloud sync writes them.
            await new clsDataFeature().funcInsertAsync(new Feature { FeatId = "540", FeatExtId = clsFeatureService.consFeatScanDocNFeOut, FeatType = "PAYED" });
            // The CNTR measure for the download-query metric has a plan of 100 and a real value of
            // 0.
            await new clsDataObjectMeasure().funcInsertAsync(new ObjectMeasure { ObmId = "1", ObmTyp = "CNTR", MeaExtId = clsBalanceService.consMetDowQuerySpec, ObmPlan = "100", ObmReal = "0" });
            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync();
            // ContactId and InstallId are written into the stored configuration before the scan.
            varclsConfig.ContactId = "1";
            varclsConfig.InstallId = "1";
            await new clsDataConfig().funcUpdateAsync(varclsConfig);
            clsReturn varclsRet = await _clsTask.funcScanDFeOutScanAsync(funcTask("SCAN-DOCS-SAIDA", "NFe"));
            Assert.False(varclsRet.HasError, varclsRet.FirstErrorMessage());
            // The ?. turns a missing document into a failed assertion instead of a
            // NullReferenceException.
            Assert.Equal("X", (await funcDocAsync(varKey))?.Emitida);

            // With the last-scan flag set, a later scan covers the days since the last scan up to today.
            const string varKey2 = "52241211444777000161550010000012351000012351";
            funcWrite("nfe2.xml", clsXmlSamples.NFeProc(varKey2, "AAAA").Replace(clsXmlSamples.Emit, Cnpj).Replace("<dhEmi>2024-01-15", "<dhEmi>" + DateTime.Today.ToString("yyyy-MM-dd")));
            FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(Cnpj);
            // With NFeOutLastScan set and LastScanNFeOut two days back, the second scan must also
            // store nfe2.xml, dated today, as issued.
            varclsFilial.NFeOutLastScan = "X";
            varclsFilial.LastScanNFeOut = DateTime.Today.AddDays(-2).ToString("yyyy-MM-ddTHH:mm:ss");
            await new clsDataFilial().funcUpdateAsync(varclsFilial);
            varclsRet = await _clsTask.funcScanDFeOutScanAsync(funcTask("SCAN-DOCS-SAIDA", "NFe"));
            Assert.False(varclsRet.HasError, varclsRet.FirstErrorMessage());
            Assert.Equal("X", (await funcDocAsync(varKey2))?.Emitida);
        }
    }
}
