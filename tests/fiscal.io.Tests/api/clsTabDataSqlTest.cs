using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.api
{
    /// <summary>
    /// A data-tab SQL builder (the cancellation report) found by its feature id and run against
    /// a temporary SQLite database with a few documents: it counts and sums the documents of the
    /// registered branches that carry a cancellation event, of the models the user's group may view.
    /// </summary>
    // Shares the collection of the other tests that set the program database (clsDbaFactory is static).
    [Collection("datadocs-program-dba")]
    public class clsTabDataSqlTest : IDisposable
    {
        private readonly string _DbaFile = Path.Combine(Path.GetTempPath(), "fiscalio-tab-" + Guid.NewGuid().ToString("N") + ".sqlite");

        public clsTabDataSqlTest()
        {
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + _DbaFile, "", "", "TAB-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            clsDbaFactory.funcSetDba("", "");
            try { File.Delete(_DbaFile); } catch (IOException) { }
        }

        [Fact]
        public async Task DocCanc_CountsCancelledDocumentsOfTheBranches()
        {
            await funcPrepareAsync();
            clsDataDoc varDataDoc = new clsDataDoc();
            await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000191", Chave = "K1", Model = "55", Valor = "100.50" });
            await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000191", Chave = "K2", Model = "55", Valor = "40" });
            await varDataDoc.funcInsertAsync(new Document { Filial = "22222222000191", Chave = "K3", Model = "55", Valor = "70" });
            await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000191", Chave = "K4", Model = "57", Valor = "30" });
            clsDataEvent varDataEvent = new clsDataEvent();
            await varDataEvent.funcInsertAsync(new Event { Chave = "K1", tpEvento = "110111", nSeqEvento = "1" });
            await varDataEvent.funcInsertAsync(new Event { Chave = "K2", tpEvento = "210200", nSeqEvento = "1" });
            await varDataEvent.funcInsertAsync(new Event { Chave = "K3", tpEvento = "110111", nSeqEvento = "1" });
            await varDataEvent.funcInsertAsync(new Event { Chave = "K4", tpEvento = "110111", nSeqEvento = "1" });

            intSqlHandler varHandler = new clsTabDataSqlHandler().funcGetClass(clsFeatureService.consReportDocCanc);
            Assert.IsType<clsSrvTabDocCanc>(varHandler);

            clsReturn varReturn = await varHandler.funcResumeAsync("PAYED");
            Assert.False(varReturn.HasError, string.Join(" | ", varReturn.Messages ?? new System.Collections.Generic.List<clsMessage>()));
            DataResume varResume = (DataResume)varReturn.GetObject("ObjQtdVlr");
            Assert.Equal(1, varResume.Quant);
            Assert.Equal(100.50m, varResume.Value);
        }

        private class clsTestDataFilter : clsAbsDataFilter { }

        /// <summary>The user's group may view NF-e; one registered branch.</summary>
        private async Task<clsAbsDataFilter> funcPrepareAsync()
        {
            clsDataConfig varDataConfig = new clsDataConfig();
            Configuration varConfig = await varDataConfig.funcGetItemByKeyAsync("", true);
            varConfig.UserEmail = "user@example.com";
            await varDataConfig.funcUpdateAsync(varConfig);
            await new clsDataAuthGroup().funcInsertAsync(new AuthGroup { grpId = "G1", grpEmail = "user@example.com", grpName = "Fiscal" });
            await new clsDataAuthAccess().funcInsertAsync(new AuthAccess { ahaGroup = "G1", ahaObject = "ACCESS-DOCMODEL", ahaAction = "VIEW", ahaObjList = "55" });
            await new clsDataFilial().funcInsertAsync(new Filial { CNPJ = "11111111000191", Nome = "Matriz" });
            clsAbsDataFilter varFilter = new clsTestDataFilter();
            varFilter.FilialList = await new clsDataFilial().funcGetListAsync(true, false);
            return varFilter;
        }

        private static async Task<string> funcListKeysAsync(intSqlHandler pHandler, clsAbsDataFilter pFilter)
        {
            List<Document> varList = await new clsDataDoc().funcGetListByFullSqlAsync(await pHandler.funcGetSqlStrSelectAsync(pFilter));
            return string.Join(",", varList.Select(r => r.Chave).OrderBy(r => r));
        }

        [Fact]
        public async Task DocOut_ApprovedAndCancelledTicked_ListsBoth()
        {
            clsAbsDataFilter varFilter = await funcPrepareAsync();
            clsDataDoc varDataDoc = new clsDataDoc();
            await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000191", Chave = "K1", Model = "55", Emitida = "X", Canceled = "" });
            await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000191", Chave = "K2", Model = "55", Emitida = "X", Canceled = "X" });
            await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000191", Chave = "K3", Model = "55", Emitida = "X", Canceled = "D" });
            varFilter.FilterByDocApr = true;
            varFilter.FilterByDocCan = true;

            Assert.Equal("K1,K2", await funcListKeysAsync(new clsSrvTabDocOut(), varFilter));
        }

        [Fact]
        public async Task DocOut_SearchByCpf_FindsTheTaker()
        {
            clsAbsDataFilter varFilter = await funcPrepareAsync();
            await new clsDataFeature((Configuration)null).funcInsertAsync(new Feature { FeatId = "1", FeatExtId = clsFeatureService.consSearchInteligent, FeatType = "PAYED" });
            clsDataDoc varDataDoc = new clsDataDoc();
            await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000191", Chave = "K1", Model = "55", Emitida = "X", EmitID = "12345678909", TomaID = "11111111000191" });
            await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000191", Chave = "K2", Model = "55", Emitida = "X", EmitID = "11111111000191", TomaID = "12345678909" });
            await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000191", Chave = "K3", Model = "55", Emitida = "X", EmitID = "11111111000191", TomaID = "98765432100" });
            varFilter.SearchTerm = "12345678909";

            Assert.Equal("K1,K2", await funcListKeysAsync(new clsSrvTabDocOut(), varFilter));
        }

        [Fact]
        public async Task ExpBalance_OnlyDirectCfopListSet_ListsOnlyThoseCfops()
        {
            clsAbsDataFilter varFilter = await funcPrepareAsync();
            await new clsDataParameter().funcSetAsync("Exp-Dir-NFe-Mae-Cfop-List", "7101");
            clsDataDoc varDataDoc = new clsDataDoc();
            await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000191", Chave = "K1", Model = "55", Emitida = "X", FinNFe = "1", CFOPList = "7101" });
            await varDataDoc.funcInsertAsync(new Document { Filial = "11111111000191", Chave = "K2", Model = "55", Emitida = "X", FinNFe = "1", CFOPList = "5102" });

            Assert.Equal("K1", await funcListKeysAsync(new clsSrvTabExpBalance(), varFilter));
        }
    }
}
