/*
 * Covers the document-side data classes on temporary SQLite files. funcOpenAsync opens a new file
 * per test and asserts that it opened. The binary-store test instead sets the factory's default
 * database and clsFileManager.BaseFolder, both static, which the parameterless clsDataDocBinary
 * and clsDataGeral then use. The collection attribute keeps this class from running in parallel
 * with the other classes of the same collection. The tests insert rows and check each lookup: by
 * company and key, by state, by NFe key and by external id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.datadocs
{
    /// <summary>Documentos, binários, lotes, DU-E e licença sobre um SQLite temporário.</summary>
    [Collection("datadocs-program-dba")]
    public class clsDataDocsTest
    {
        /// <summary>
        /// A 44-digit access key shared by the tests as document, item, event and DU-E key.
        /// </summary>
        private const string _Key = "35240512345678000190550010000001231000001234";

        private static async Task<intDatabase> funcOpenAsync()
        {
            string varFile = Path.Combine(Path.GetTempPath(), "fiscalio-datadocs-" + Guid.NewGuid().ToString("N") + ".sqlite");
            intDatabase varclsDatabase = clsDbaFactory.funcGetClass("SQLLITE", "Data Source=" + varFile, "TEST");
            var varReturn = await varclsDatabase.funcOpenAsync();
            Assert.False(varReturn.HasError);
            return varclsDatabase;
        }

        [Fact]
        public async Task Document_FoundByCompanyAndKey_WithEventsAndItems()
        {
            using (intDatabase varDb = await funcOpenAsync())
            {
                var varDataDoc = new clsDataDoc(varDb);
                // The same key is stored under two companies, so the lookups must also match on
                // the company.
                await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000111", Chave = _Key, Valor = "10.00", Model = "55" });
                await varDataDoc.funcInsertAsync(new Document { Filial = "22222222000122", Chave = _Key, Valor = "99.00", Model = "55" });
                // Items are inserted out of order. The list by key comes back as A then B, so it
                // follows nItem rather than insert order.
                await new clsDataDocItem(varDb).funcInsertRangeAsync(new[] { new DocItem { Chave = _Key, nItem = "0002", cProd = "B" }, new DocItem { Chave = _Key, nItem = "0001", cProd = "A" } });
                var varDataEvt = new clsDataEvent(varDb);
                await varDataEvt.funcInsertAsync(new Event { Chave = _Key, tpEvento = "110110", nSeqEvento = "1", Protc = "P1" });
                await varDataEvt.funcInsertAsync(new Event { Chave = _Key, tpEvento = "110110", nSeqEvento = "2", Protc = "P2" });

                Document varDoc = await varDataDoc.funcGetItemByKeyAsync("11111111000111", _Key);
                Assert.Equal("10.00", varDoc.Valor);
                Assert.Null(await varDataDoc.funcGetItemByKeyAsync("33333333000133", _Key));
                // With these arguments the raw-SQL list returns only the second company's row.
                Assert.Equal("22222222000122", Assert.Single(await varDataDoc.funcGetListByFullSqlAsync("SELECT * FROM document WHERE model = '55'", 1, 1)).Filial);
                Assert.Equal(new[] { "A", "B" }, (await new clsDataDocItem(varDb).funcGetListByChaveAsync(_Key)).Select(r => r.cProd));
                Assert.Equal(2, (await varDataEvt.funcGetListByChaveAsync(_Key)).Count);
                // Two events share type 110110. The lookup returns P2, the one with sequence 2,
                // which was also inserted last.
                Assert.Equal("P2", (await varDataEvt.funcGetItemByChaveTpEventoAsync(_Key, "110110")).Protc);
            }
        }

        [Fact]
        public async Task BinaryStore_FolderAndDatabase()
        {
            string varDbFile = Path.Combine(Path.GetTempPath(), "fiscalio-datadocs-" + Guid.NewGuid().ToString("N") + ".sqlite");
            string varFolder = Path.Combine(Path.GetTempPath(), "fiscalio-datadocs-" + Guid.NewGuid().ToString("N"));
            // These settings are process-wide. They point the default database and the base folder
            // at new temp paths for this test.
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + varDbFile);
            global::util.fiscal.io.clsFileManager.BaseFolder = varFolder;
            var varFilial = new FilialView { CNPJ = "11111111000111" };
            var varXml = new XmlDocument();
            varXml.LoadXml("<nfeProc><chNFe>" + _Key + "</chNFe></nfeProc>");

            // FOLDER: the file is written under the folder by company and read back from the same path
            var varFolderCfg = new Configuration { DbaFileStore = "FOLDER", DbaFileFolder = Path.Combine(varFolder, "store") };
            // Under FOLDER the path includes the company's CNPJ. The file saved there is what the
            // read returns, path for path.
            string varPath = clsDataGeral.funcGetFilePath(varFolderCfg, varFilial, _Key, false, "XML");
            Assert.Contains("11111111000111", varPath);
            varXml.Save(varPath);
            Assert.Equal(varPath, await clsDataGeral.funcGetBinaryFileAsync(varFolderCfg, varFilial, _Key, null, "XML"));

            // DBASRV: stored in docbinary, written to a temporary copy on read, the copy released after
            var varDbaCfg = new Configuration { DbaFileStore = "DBASRV" };
            // Under DBASRV the path is only a staging file. The put stores the XML in the
            // database, returns 1, and leaves no file at that path.
            string varTempPath = clsDataGeral.funcGetFilePath(varDbaCfg, varFilial, _Key, false, "XML");
            Assert.Equal(1, await new clsDataDocBinary().funcPutAsync(varTempPath, varXml));
            Assert.False(File.Exists(varTempPath));
            // The read writes a temporary copy holding the XML. funcReleaseBinary deletes it.
            string varRead = await clsDataGeral.funcGetBinaryFileAsync(varDbaCfg, varFilial, _Key, null, "XML");
            Assert.Contains(_Key, File.ReadAllText(varRead));
            clsDataGeral.funcReleaseBinary(varDbaCfg, varRead);
            Assert.False(File.Exists(varRead));
            // Releasing the document removes its stored binary, named by key plus ".xml", so the
            // later get returns null.
            await new clsDataDocBinary().funcReleaseDocFiscalAsync(new List<Document> { new Document { Chave = _Key } });
            Assert.Null(await new clsDataDocBinary().funcGetAsync(_Key + ".xml", false));
        }

        [Fact]
        public async Task Batch_PlannedItems_FoundByState()
        {
            using (intDatabase varDb = await funcOpenAsync())
            {
                var varDataHead = new clsDataBatchHead(varDb);
                // The insert returns the head with BthId filled, and the items use that id.
                BatchHead varHead = await varDataHead.funcInsertAsync(new BatchHead { BthFilial = "11111111000111", BthAction = "CONSULTA-PROTOCOLO", BthStatus = "PLANNED" });
                await varDataHead.funcInsertAsync(new BatchHead { BthFilial = "11111111000111", BthStatus = "FINISHED" });
                var varDataItem = new clsDataBatchItem(varDb);
                await varDataItem.funcInsertAsync(new BatchItem { BtiBatch = varHead.BthId, BtiDocKey = "K1", BtiStatus = "PLANNED" });
                await varDataItem.funcInsertAsync(new BatchItem { BtiBatch = varHead.BthId, BtiDocKey = "K2", BtiStatus = "FINERROR" });

                // The FINISHED head is left out, so only the PLANNED one is open. For its
                // CONSULTA-PROTOCOLO action IsOnlyEvt is true.
                List<BatchHead> varOpen = await varDataHead.funcGetListOpenAsync(clsDataBatchHead.enTaskType.SYNCHRONOUS);
                Assert.Equal(varHead.BthId, Assert.Single(varOpen).BthId);
                Assert.True(varOpen[0].IsOnlyEvt());
                // Totals count both items: PLANNED as pending and FINERROR as error.
                AbsBatchDFe.clsStatus varTotal = await varDataItem.funcGetTotalAsync(varHead.BthId);
                Assert.Equal(2, varTotal.TotGeral);
                Assert.Equal(1, varTotal.TotPendt);
                Assert.Equal(1, varTotal.TotError);
                Assert.True((await varDataItem.funcGetItemByKeyAsync(varHead.BthId, "K2")).HasError());
            }
        }

        [Fact]
        public async Task Due_SavedAndFoundByNFeKey()
        {
            using (intDatabase varDb = await funcOpenAsync())
            {
                var varHeader = new DueHeader { Filial = "11111111000111", Num = "24BR0001", DataDue = "2024.05.06" };
                await new clsDataDueHeader(varDb).funcInsertAsync(varHeader);
                await new clsDataDueItem(varDb).funcInsertAsync(new DueItem { Filial = "11111111000111", Num = "24BR0001", Item = "1", ExpNFe = _Key, ExpNFeItem = "1" });
                await new clsDataDueItemRem(varDb).funcInsertAsync(new DueItemRem { Filial = "11111111000111", Num = "24BR0001", Item = "1", RemNFe = "REMKEY", RemNFeItem = "2" });
                await new clsDataDueLink(varDb).funcInsertAsync(new DueLink { Num = "24BR0001", DocType = "NFE", DocKey = _Key, DocLink = "LINK1" });

                // Items are found by the export NFe key and by the remittance NFe key, and a key
                // with no rows gives an empty list.
                Assert.Equal("24BR0001", Assert.Single(await new clsDataDueItem(varDb).funcGetListByExpNFeAsync(_Key)).Num);
                Assert.Equal("24BR0001", Assert.Single(await new clsDataDueItemRem(varDb).funcGetListByRemNFeAsync("REMKEY")).Num);
                Assert.Single(await new clsDataDueHeader(varDb).funcGetItemByDueNumListAsync(new List<string> { "24BR0001" }, true));
                // Links are read for a list of headers, and here that gives the one link stored
                // for the DU-E number.
                Assert.Equal("LINK1", Assert.Single(await new clsDataDueLink(varDb).funcGetListAsync(new List<DueHeader> { varHeader }, 0)).DocLink);
                Assert.Empty(await new clsDataDueItem(varDb).funcGetListByExpNFeAsync("OTHER"));
            }
        }

        [Fact]
        public async Task Feature_LookupsByExternalId()
        {
            using (intDatabase varDb = await funcOpenAsync())
            {
                await new clsDataFeature(varDb).funcInsertAsync(new Feature { FeatId = "7", FeatExtId = "MON-FUNC-600", SoftId = "1" });
                await new clsDataFeatureProduct(varDb).funcInsertAsync(new FeatureProduct { SoftId = "1", FeatId = "7", ProdId = "3" });
                await new clsDataFeatureProduct(varDb).funcInsertAsync(new FeatureProduct { SoftId = "1", FeatId = "8", ProdId = "4" });

                // Lookup by FeatExtId returns feature 7, and an unknown external id gives null.
                Feature varFeature = await new clsDataFeature(varDb).funcGetItemByExtIdAsync("MON-FUNC-600");
                Assert.Equal("7", varFeature.FeatId);
                Assert.Null(await new clsDataFeature(varDb).funcGetItemByExtIdAsync("MON-FUNC-999"));
                // Products are filtered by feature, so the row of feature 8 is left out.
                Assert.Equal("3", Assert.Single(await new clsDataFeatureProduct(varDb).funcGetListByFeatureAsync(varFeature.FeatId)).ProdId);
            }
        }
    }
}
