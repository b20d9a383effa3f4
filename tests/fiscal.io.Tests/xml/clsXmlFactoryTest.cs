/*
 * Checks that fiscal XML documents are recognised by type, routed by clsXmlFactory to the expected
 * handler class, and saved without errors, and then reads the stored rows back to compare field
 * values. Each test that needs storage first calls funcSetDbaAsync, which points the static file
 * manager and database factory at a new temporary folder and registers the emitting branch.
 * funcSaveAsync then runs the shared detect, dispatch and save path. Later tests build EDI text
 * from saved documents, run partner lookups, and flip the static storage and invoice flags.
 * Because that state is process-wide, the xUnit collection attribute keeps these tests from
 * running in parallel with others in the same collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.xml
{
    /// <summary>
    /// NF-e, CT-e, MDF-e and NF-e event XMLs identified by clsDFeCodes, read and saved through
    /// clsXmlFactory into a fresh SQLite database (the program's own, process-wide).
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsXmlFactoryTest
    {
        /// <summary>
        /// Set only by funcSetDbaAsync, so a test must call the setup before using it; the
        /// factory-flag test builds its own empty Configuration instead.
        /// </summary>
        private Configuration _clsConfig;

        /// <summary>
        /// Uses a new GUID-named folder on every call, so each test starts with an empty SQLite
        /// file and file store, even though the settings it writes are static and replace those of
        /// the previous test.
        /// </summary>
        private async Task funcSetDbaAsync()
        {
            string varFolder = Path.Combine(Path.GetTempPath(), "fiscalio-xml-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(varFolder);
            clsFileManager.BaseFolder = varFolder;
            // The database factory gets the SQLite provider name and a connection string whose
            // file lies inside the fresh folder; the last argument is made unique per call from a
            // new GUID.
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + Path.Combine(varFolder, "fiscal.sqlite"), "fiscal", "xml tests", "XML-" + Guid.NewGuid().ToString("N"));
            // The program's balance computation sets these; an unpaid or full account stops the factory.
            clsFunction.HasInvoiceLocker = false;
            clsFunction.HasStorageSpace = true;
            // Files go to a "store" subfolder of the same temporary folder, so nothing written
            // here lands outside it.
            _clsConfig = new Configuration { DbaFileStore = "FOLDER", DbaFileFolder = Path.Combine(varFolder, "store") };
            // Documents are later read back with clsXmlSamples.Emit as their first key, so the
            // emitting branch has to exist before any save.
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = clsXmlSamples.Emit, Nome = "EMITENTE TESTE LTDA", Estado = "SP" });
        }

        /// <summary>
        /// Parses the text, asserts the type clsDFeCodes detects, asks the factory for a handler
        /// and asserts its class, then saves through that handler and returns the result so callers
        /// can check its values.
        /// </summary>
        private async Task<clsReturn> funcSaveAsync(string pXml, clsDFeCodes.enTypeXML pType, Type pHandler)
        {
            var varXml = new XmlDocument();
            varXml.LoadXml(pXml);
            Assert.Equal(pType, new clsDFeCodes().funcCheckXMLType(varXml));
            intXmlObject varHandler = await new clsXmlFactory().funcGetClassAsync(_clsConfig, varXml, false);
            Assert.IsType(pHandler, varHandler);
            // Every save made through this helper passes the parsed document, the source name
            // "Sefaz" and both flags set to true.
            clsReturn varReturn = await varHandler.funcSaveXmlObjAsync(new clsXmlObjOption { ParXmlObject = varXml, ParDFeSource = "Sefaz", ParNotStQuery = true, ParRetObject = true });
            // On failure the assertion message lists all messages gathered in the result, which
            // shows why the save was refused.
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult(true));
            return varReturn;
        }

        [Fact]
        public async Task NFe_ReadAndSaved()
        {
            await funcSetDbaAsync();
            string varKey = clsXmlValidatorTest.NFeKey;
            // The second argument of NFeProc is the digest value, and it comes back unchanged as
            // DigVal ("AAAA").
            clsReturn varReturn = await funcSaveAsync(clsXmlSamples.NFeProc(varKey, "AAAA"), clsDFeCodes.enTypeXML.NFE_DOCUMENT, typeof(clsXMLNFeDoc));
            // The single saved NF-e is reported in the result as NFeDocOut with the value "1".
            Assert.Equal("1", varReturn.GetValue("NFeDocOut"));

            Document varDoc = await new clsDataDoc().funcGetItemByKeyAsync(clsXmlSamples.Emit, varKey);
            Assert.Equal(clsXmlSamples.Emit, varDoc.EmitID);
            Assert.Equal(clsXmlSamples.Dest, varDoc.TomaID);
            Assert.Equal("DESTINATARIO TESTE SA", varDoc.TomaNome);
            Assert.Equal("X", varDoc.Emitida);
            // The emission date 2024-01-15 is stored as "2024.01.15", and its year and month are
            // also kept apart as two-digit text ("24", "01").
            Assert.Equal(new[] { "55", "1234", "1", "24", "01", "2024.01.15", "10:30:00" }, new[] { varDoc.Model, varDoc.Num, varDoc.Serie, varDoc.Ano, varDoc.Mes, varDoc.DtEmi, varDoc.HrEmi });
            // Amounts are stored as text with a comma decimal separator and two decimals, for
            // example 30.00 becomes "30,00".
            Assert.Equal(new[] { "30,00", "3,00", "30,00" }, new[] { varDoc.Valor, varDoc.ValorICMS, varDoc.VlrTotProd });
            Assert.Equal(new[] { "135240000012345", "100", "AAAA", "X" }, new[] { varDoc.Protc, varDoc.cStat, varDoc.DigVal, varDoc.HasXml });
            Assert.True(string.IsNullOrEmpty(varDoc.XmlError));
            // The due date is stored in the same dotted date format as the emission date.
            Assert.Equal("2024.02.15", varDoc.DVenc);

            // Items are sorted by nItem before indexing, so the asserts do not depend on the order
            // the query returns; item numbers are zero-padded to four digits.
            var varItens = (await new clsDataDocItem().funcGetListByChaveAsync(varKey)).OrderBy(r => r.nItem).ToList();
            Assert.Equal(new[] { "0001", "0002" }, varItens.Select(r => r.nItem));
            Assert.Equal(new[] { "P001", "00", "12,00", "0,41" }, new[] { varItens[0].cProd, varItens[0].ICMSCdCst, varItens[0].ICMSTaxa, varItens[0].PISValor });
            // the ICMS group name varies with the situation (ICMSSN102 here)
            Assert.Equal(new[] { "1", "102", "" }, new[] { varItens[1].ICMSOrig, varItens[1].ICMSCSOSN, varItens[1].ICMSTaxa ?? "" });

            // An instalment is looked up by the document key and its number, here "002".
            var varDup = await new clsDataDocDuplicate().funcGetItemByKeyAsync(varKey, "002");
            Assert.Equal(new[] { "2024.03.15", "15,00" }, new[] { varDup.dVenc, varDup.vDup });
        }

        [Fact]
        public async Task NFe_WithoutProtocol_MarkedInvalid()
        {
            await funcSetDbaAsync();
            string varXml = clsXmlSamples.NFeProc(clsXmlValidatorTest.NFeKey, "AAAA");
            // Cuts the text at the opening of protNFe and closes the root again, so the NF-e is
            // kept but its protocol is lost; the save still succeeds, with an error code recorded
            // instead of a protocol.
            varXml = varXml.Substring(0, varXml.IndexOf("<protNFe", StringComparison.Ordinal)) + "</nfeProc>";
            await funcSaveAsync(varXml, clsDFeCodes.enTypeXML.NFE_DOCUMENT, typeof(clsXMLNFeDoc));

            Document varDoc = await new clsDataDoc().funcGetItemByKeyAsync(clsXmlSamples.Emit, clsXmlValidatorTest.NFeKey);
            Assert.Equal("0010", varDoc.XmlError);
            Assert.True(string.IsNullOrEmpty(varDoc.Protc));
        }

        [Fact]
        public async Task CTe_ReadAndSaved()
        {
            await funcSetDbaAsync();
            clsReturn varReturn = await funcSaveAsync(clsXmlSamples.CTeProc(), clsDFeCodes.enTypeXML.CTE_DOCUMENT, typeof(clsXMLCTeDoc));

            Document varDoc = await new clsDataDoc().funcGetItemByKeyAsync(clsXmlSamples.Emit, clsXmlSamples.CTeKey);
            // The CT-e is stored under model "57", with its number, total, protocol and status
            // read from the sample.
            Assert.Equal(new[] { "57", "77", "150,00", "135240000000077", "100" }, new[] { varDoc.Model, varDoc.Num, varDoc.Valor, varDoc.Protc, varDoc.cStat });
            // taker "0": the sender, whose party also sets the freight mode
            Assert.Equal(clsXmlSamples.Dest, varDoc.TomaID);
            Assert.Equal("0", varDoc.ModFrete);
            Assert.Equal(new[] { "SP", "RJ" }, new[] { varDoc.UFIni, varDoc.UFFim });
            // Assert.Single fails unless exactly one item was stored and returns it, so the item
            // number can be checked in the same line.
            Assert.Equal("0001", Assert.Single(await new clsDataDocItem().funcGetListByChaveAsync(clsXmlSamples.CTeKey)).nItem);
        }

        [Fact]
        public async Task MDFe_ReadAndSaved()
        {
            await funcSetDbaAsync();
            await funcSaveAsync(clsXmlSamples.MDFeProc(), clsDFeCodes.enTypeXML.MDFE_DOCUMENT, typeof(clsXMLMDFeDoc));

            Document varDoc = await new clsDataDoc().funcGetItemByKeyAsync(clsXmlSamples.Emit, clsXmlSamples.MDFeKey);
            // The manifest is stored under model "58", and its emission date uses the same dotted
            // format.
            Assert.Equal(new[] { "58", "12", "30,00", "958240000000012", "2024.01.17" }, new[] { varDoc.Model, varDoc.Num, varDoc.Valor, varDoc.Protc, varDoc.DtEmi });
            Assert.Equal(clsXmlSamples.Emit, varDoc.TomaID);
            // the lowercase <modal> tag of the manifest
            Assert.Equal("1", varDoc.Modal);
        }

        [Fact]
        public async Task NFeEvent_ReadAndSaved()
        {
            await funcSetDbaAsync();
            await funcSaveAsync(clsXmlSamples.NFeEventProc(), clsDFeCodes.enTypeXML.NFE_EVENT, typeof(clsXMLNFeEven));

            // An event is looked up by the NF-e key, the event type code and the sequence "1".
            Event varEvent = await new clsDataEvent().funcGetItemByKeyAsync(clsXmlValidatorTest.NFeKey, "110111", "1");
            Assert.Equal(new[] { "135240000012399", "135" }, new[] { varEvent.Protc, varEvent.cStat });
        }

        [Fact]
        public async Task DFeList_PassesOverAnUnknownEntryAndRefusesAListWithoutBranch()
        {
            await funcSetDbaAsync();
            // Each docZip holds text compressed by funcZipTextToString; the first entry is an
            // element no handler reads, and the second is an NF-e.
            string varLote = "<loteDistDFeInt><docZip>" + clsCompress.funcZipTextToString("<outro/>") + "</docZip><docZip>"
                + clsCompress.funcZipTextToString(clsXmlSamples.NFeProc(clsXmlValidatorTest.NFeKey, "AAAA")) + "</docZip></loteDistDFeInt>";
            // an entry no handler reads is passed over: the NF-e after it is saved
            await funcSaveAsync("<retDistDFeInt><distDFeInt><CNPJ>" + clsXmlSamples.Emit + "</CNPJ></distDFeInt>" + varLote + "</retDistDFeInt>", clsDFeCodes.enTypeXML.DFE_LIST, typeof(clsXmlDFeList));
            // The null-conditional makes a missing row fail this assertion instead of throwing a
            // NullReferenceException.
            Assert.Equal("X", (await new clsDataDoc().funcGetItemByKeyAsync(clsXmlSamples.Emit, clsXmlValidatorTest.NFeKey))?.HasXml);

            // no branch CNPJ tag and no branch in the options: the list is refused
            var varXml = new XmlDocument();
            // The same batch without the distDFeInt group carries no branch CNPJ.
            varXml.LoadXml("<retDistDFeInt>" + varLote + "</retDistDFeInt>");
            // The handler is built directly, bypassing the factory, and the options give no branch
            // either, so the handler has nowhere to take a branch from.
            clsReturn varReturn = await new clsXmlDFeList(_clsConfig, false).funcSaveXmlObjAsync(new clsXmlObjOption { ParXmlObject = varXml, ParDFeSource = "Sefaz" });
            Assert.Equal("Não foi possível ler uma ou mais tags do arquivo XML.", varReturn.FirstErrorMessage());
        }

        [Fact]
        public async Task NFSeListAndNFeLog_PassOverAnUnknownEntry()
        {
            await funcSetDbaAsync();
            // The 50-character key is used as the NFS-e Id suffix (after "NFS") and again as the
            // lookup key.
            string varKey = "35503082212345678000195000000000001024011234567891";
            // A minimal NFS-e with number 10, the test emitter as provider and the test recipient
            // as taker, which is enough to be stored under the emitter.
            string varNFSe = "<NFSe xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.00\"><infNFSe Id=\"NFS" + varKey + "\"><xLocEmi>SAO PAULO</xLocEmi><nNFSe>10</nNFSe><cStat>100</cStat>"
                + "<dhProc>2024-01-18T09:00:00-03:00</dhProc><emit><CNPJ>" + clsXmlSamples.Emit + "</CNPJ><xNome>EMITENTE TESTE LTDA</xNome></emit><valores><vLiq>100.00</vLiq></valores>"
                + "<DPS versao=\"1.00\"><infDPS Id=\"DPS1\"><tpAmb>2</tpAmb><dhEmi>2024-01-18T08:00:00-03:00</dhEmi><prest><CNPJ>" + clsXmlSamples.Emit + "</CNPJ></prest>"
                + "<toma><CNPJ>" + clsXmlSamples.Dest + "</CNPJ><xNome>DESTINATARIO TESTE SA</xNome></toma></infDPS></DPS></infNFSe></NFSe>";
            // Each ArquivoXml entry is compressed text; the unknown first entry is passed over,
            // and the NFS-e after it is saved.
            await funcSaveAsync("<LoteDistribuicaoNSUResponse><DistribuicaoNSU><ArquivoXml>" + clsCompress.funcZipTextToString("<outro/>") + "</ArquivoXml></DistribuicaoNSU>"
                + "<DistribuicaoNSU><ArquivoXml>" + clsCompress.funcZipTextToString(varNFSe) + "</ArquivoXml></DistribuicaoNSU></LoteDistribuicaoNSUResponse>", clsDFeCodes.enTypeXML.NFSE_LIST, typeof(clsXmlNFSeList));
            Assert.Equal("10", (await new clsDataDoc().funcGetItemByKeyAsync(clsXmlSamples.Emit, varKey))?.Num);

            // The NF-e log wraps an unknown element ahead of a complete NF-e, and only the NF-e is
            // expected to be stored.
            await funcSaveAsync("<NFeLog><outro/>" + clsXmlSamples.NFeProc(clsXmlValidatorTest.NFeKey, "AAAA") + "</NFeLog>", clsDFeCodes.enTypeXML.NFE_BATCH, typeof(clsXMLNFeBatch));
            Assert.Equal("X", (await new clsDataDoc().funcGetItemByKeyAsync(clsXmlSamples.Emit, clsXmlValidatorTest.NFeKey))?.HasXml);
        }

        [Fact]
        public async Task CTeInutilization_OneVoidedDocumentPerNumber()
        {
            await funcSetDbaAsync();
            clsReturn varReturn = await funcSaveAsync(clsXmlSamples.CTeInutProc(), clsDFeCodes.enTypeXML.CTE_INUT, typeof(clsXMLCTeInut));
            // One CTeDocOut value is returned for each voided number, here two.
            Assert.Equal(2, varReturn.Values.Count(r => r.Name == "CTeDocOut"));

            // Rows are read with raw SQL filtered on model '57' and sorted by number before being
            // compared.
            var varDocs = (await new clsDataDoc().funcGetListByFullSqlAsync("SELECT * FROM document WHERE model = '57'")).OrderBy(r => r.Num).ToList();
            Assert.Equal(new[] { "5", "6" }, varDocs.Select(r => r.Num));
            Assert.All(varDocs, r => Assert.Equal(new[] { "102", "135240000000099", "X" }, new[] { r.cStat, r.Protc, r.Emitida }));
            // Each generated key must pass the check-digit test of clsDFeNumService.
            Assert.All(varDocs, r => Assert.True(new clsDFeNumService().funcIsDigitOk(r.Chave)));
        }

        [Fact]
        public async Task Edi_HeaderHourIs24HourAndConembRecordsAre680Wide()
        {
            await funcSetDbaAsync();
            // freight components: one named by a list entry, one by a word that is only part of some entries
            string varComps = "<Comp><xNome>PEDAGIO</xNome><vComp>10.00</vComp></Comp><Comp><xNome>VALOR</xNome><vComp>5.00</vComp></Comp></vPrest>";
            await funcSaveAsync(clsXmlSamples.CTeProc().Replace("</vPrest>", varComps), clsDFeCodes.enTypeXML.CTE_DOCUMENT, typeof(clsXMLCTeDoc));
            await funcSaveAsync(clsXmlSamples.NFeProc(clsXmlValidatorTest.NFeKey, "AAAA"), clsDFeCodes.enTypeXML.NFE_DOCUMENT, typeof(clsXMLNFeDoc));
            FilialView varclsFilial = await new clsDataFilial().funcGetItemByKeyAsync(clsXmlSamples.Emit, false);
            // The hour is read before and after generation, so the check still passes if the clock
            // moves to the next minute during the run.
            string varBefore = DateTime.Now.ToString("HHmm");
            var varLines = new System.Collections.Generic.List<string>();
            foreach (string varKey in new[] { clsXmlSamples.CTeKey, clsXmlValidatorTest.NFeKey })
            {
                // The handler is chosen from the key alone, with no XML given, and the EDI class
                // is chosen from the model taken from the same key.
                intXmlObject varHandler = new clsXmlFactory().funcGetClassByKey(_clsConfig, varKey, false);
                intEdiObject varEdi = new clsEdiFactory().funcGetDocClass(_clsConfig, varHandler, clsFunction.funcGetDFeModel(varKey));
                clsReturn varReturn = await varEdi.funcGenerateAsync(varclsFilial, null, varKey, null, true);
                Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult(true));
                // The CT-e lines are added before the NF-e lines, so with six CONEMB records the
                // first NOTFIS record sits at index 6.
                varLines.AddRange(((string)varReturn.GetObject("CONTENT")).Split(new[] { Environment.NewLine }, StringSplitOptions.None));
            }
            string varAfter = DateTime.Now.ToString("HHmm");

            // CONEMB: 000, 320, 321, 322 (its width follows its 40 references), 329, 323; the fixed records 680 wide;
            // the 000 hour (after 3+35+35+6) on the 24-hour clock
            Assert.All(varLines.Take(6).Where(r => !r.StartsWith("322")), r => Assert.Equal(680, r.Length));
            // 3 + 35 + 35 + 6 = 79, so the hour occupies the four characters starting at index 79,
            // in HHmm form.
            Assert.Contains(varLines[0].Substring(79, 4), new[] { varBefore, varAfter });
            // 322: the seven component values (15 wide each, after 95 characters); only the toll takes its component
            Assert.Equal(new string('0', 30) + "000000000001000" + new string('0', 60), varLines[3].Substring(95, 105));
            // NOTFIS 000: the same hour field after the two names and the date
            Assert.StartsWith("000", varLines[6]);
            Assert.Contains(varLines[6].Substring(79, 4), new[] { varBefore, varAfter });
        }

        [Fact]
        public async Task EdiNotfis_RecordsKeepTheirWidthWithALongVolumeDescription()
        {
            await funcSetDbaAsync();
            string varKey = clsXmlValidatorTest.NFeKey;
            // Replaces the volume group with an eight-digit quantity, a 26-character description
            // and a weight of 12345.678, all wider than their fields.
            await funcSaveAsync(clsXmlSamples.NFeProc(varKey, "AAAA").Replace("<qVol>2</qVol><pesoB>3.500</pesoB>", "<qVol>12345678</qVol><esp>CAIXAS DE PAPELAO ONDULADO</esp><pesoB>12345.678</pesoB>"), clsDFeCodes.enTypeXML.NFE_DOCUMENT, typeof(clsXMLNFeDoc));
            FilialView varclsFilial = await new clsDataFilial().funcGetItemByKeyAsync(clsXmlSamples.Emit, false);
            intEdiObject varEdi = new clsEdiFactory().funcGetDocClass(_clsConfig, new clsXmlFactory().funcGetClassByKey(_clsConfig, varKey, false), clsFunction.funcGetDFeModel(varKey));
            clsReturn varReturn = await varEdi.funcGenerateAsync(varclsFilial, null, varKey, null, true);
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult(true));
            string[] varLines = ((string)varReturn.GetObject("CONTENT")).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            // 313: the description cut to its 15 characters, the volume quantity right after it; quantity and
            // gross weight cut to their 7 digits, the 5 zeros of the international manifest right after the weight
            Assert.Equal("CAIXAS DE PAPEL1234567", varLines.Single(r => r.StartsWith("313")).Substring(62, 22));
            // The weight 12345.678 gives the digits 12345678, and cut to seven these become
            // "1234567", followed by the five zeros.
            Assert.Equal("123456700000", varLines.Single(r => r.StartsWith("313")).Substring(99, 12));
            // 318: the gross weight after the 15-digit invoice value, cut to its 7 digits before the 15 zeros
            Assert.Equal("1234567" + new string('0', 15), varLines.Single(r => r.StartsWith("318")).Substring(18, 22));
            // 314, the redispatch record 315 and the carrier record 317: 240 wide, as 000, 310 and 311
            Assert.Equal(new[] { 240, 240, 240 }, varLines.Where(r => r.StartsWith("314") || r.StartsWith("315") || r.StartsWith("317")).Select(r => r.Length));
        }

        [Fact]
        public async Task PartnerLookup_StoredPartner_TakesTheNewNameAndKeepsTheFieldsTheLookupLacks()
        {
            await funcSetDbaAsync();
            // A 14-character ID whose last six digits come from the clock ticks, so a rerun on the
            // same database is unlikely to meet an existing partner.
            string varId = "11222333" + (DateTime.Now.Ticks % 1000000).ToString("D6");
            // The stored partner has a phone number, an e-mail and the SrcDFe mark, none of which
            // the lookup response carries.
            await new clsDataPartner().funcInsertAsync(new Partner { ID = varId, Name = "NOME ANTIGO", FoneNum = "1133334444", Email = "a@fiscal.test", SrcDFe = "X" });

            // The response holds only a registration number, the CNPJ, the state, a status and the
            // new name, so the phone, e-mail and SrcDFe must survive from the stored row while
            // SrcCons is set to "X".
            clsReturn varReturn = await new clsXMLPartnerCons("infCad", "ender").funcSaveXmlObjAsync(
                "<retConsCad><infCons><infCad><IE>111</IE><CNPJ>" + varId + "</CNPJ><UF>SP</UF><cSit>1</cSit><xNome>NOME NOVO</xNome></infCad></infCons></retConsCad>", true);

            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult(true));
            Partner varPartner = await new clsDataPartner().funcGetItemByKeyAsync(varId);
            Assert.Equal(new[] { "NOME NOVO", "1133334444", "a@fiscal.test", "X", "X" }, new[] { varPartner.Name, varPartner.FoneNum, varPartner.Email, varPartner.SrcDFe, varPartner.SrcCons });
        }

        [Fact]
        public async Task NFePartnerTransp_TakesTheRecipientIMOnlyWhenTheCarrierIsTheRecipient()
        {
            await funcSetDbaAsync();
            // An NF-e object that holds nothing but the recipient's municipal registration.
            var varProc = new NFe.Classes.nfeProc { NFe = new NFe.Classes.NFe { infNFe = new NFe.Classes.Informacoes.infNFe { dest = new NFe.Classes.Informacoes.Destinatario.dest { IM = "998877" } } } };

            // The carrier's ID differs from the recipient's here, and equals it in the next call.
            Partner varCarrier = await clsSrvGeral.funcGetNFePartnerTranspAsync(new Document { TranspID = "44555666000177", DestinID = clsXmlSamples.Dest }, varProc);
            Partner varRecipient = await clsSrvGeral.funcGetNFePartnerTranspAsync(new Document { TranspID = clsXmlSamples.Dest, DestinID = clsXmlSamples.Dest }, varProc);

            // Only the carrier that is also the recipient takes the IM "998877"; the other is left
            // with null.
            Assert.Equal(new[] { null, "998877" }, new[] { varCarrier.CodIMun, varRecipient.CodIMun });
        }

        [Fact]
        public void Factory_StopsOnFullStorageOrOverdueInvoice()
        {
            // No storage is set up, and the factory gets an empty Configuration, so the expected
            // exceptions come before any save.
            var varXml = new XmlDocument();
            varXml.LoadXml(clsXmlSamples.MDFeProc());
            // The static flags are saved here and restored in finally, so other tests in the
            // collection see the values they had before.
            bool varLocker = clsFunction.HasInvoiceLocker, varSpace = clsFunction.HasStorageSpace;
            try
            {
                clsFunction.HasInvoiceLocker = false;
                clsFunction.HasStorageSpace = false;
                // The test method is synchronous, so the async assertion is waited on; ThrowsAsync
                // checks for the exact type Exception, not a subclass.
                Assert.ThrowsAsync<Exception>(() => new clsXmlFactory().funcGetClassAsync(new Configuration(), varXml, false)).Wait();
                clsFunction.HasStorageSpace = true;
                clsFunction.HasInvoiceLocker = true;
                // The key-based path throws synchronously when the invoice lock is set, even
                // though storage space is available.
                Assert.Throws<Exception>(() => new clsXmlFactory().funcGetClassByKey(new Configuration(), clsXmlSamples.MDFeKey, false));
            }
            finally
            {
                clsFunction.HasInvoiceLocker = varLocker;
                clsFunction.HasStorageSpace = varSpace;
            }
        }
    }
}
