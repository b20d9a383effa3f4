using System;
using System.IO;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.api
{
    /// <summary>
    /// The feature gate the licensed jobs ask (clsFeatureService.funcGetFeatTypeAsync), over the
    /// Feature table of a temporary SQLite database: what is not registered or has no type is
    /// locked; only an admin session sees every feature as paid.
    /// </summary>
    // Shares the collection of the other tests that set the program database (clsDbaFactory is static).
    [Collection("datadocs-program-dba")]
    public class clsFeatureServiceTest : IDisposable
    {
        private readonly string _DbaFile = Path.Combine(Path.GetTempPath(), "fiscalio-feat-" + Guid.NewGuid().ToString("N") + ".sqlite");

        public clsFeatureServiceTest()
        {
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + _DbaFile, "", "", "FEAT-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            clsFunction.IsAdmin = false;
            clsDbaFactory.funcSetDba("", "");
            try { File.Delete(_DbaFile); } catch (IOException) { }
        }

        [Fact]
        public async Task FeatType_UnknownOrUntypedIsLocked_StoredTypeOtherwise()
        {
            clsDataFeature varData = new clsDataFeature((Configuration)null);
            await varData.funcInsertAsync(new Feature { FeatId = "1", FeatExtId = "MON-FUNC-102", FeatType = "PAYED" });
            await varData.funcInsertAsync(new Feature { FeatId = "2", FeatExtId = "MON-FUNC-315", FeatType = "" });

            clsFeatureService varService = new clsFeatureService();
            Assert.Equal("PAYED", await varService.funcGetFeatTypeAsync("MON-FUNC-102"));
            Assert.Equal("LOCK", await varService.funcGetFeatTypeAsync("MON-FUNC-315"));
            Assert.Equal("LOCK", await varService.funcGetFeatTypeAsync("MON-FUNC-540"));
        }

        [Fact]
        public async Task FeatType_AdminSeesPayed()
        {
            clsFunction.IsAdmin = true;
            Assert.Equal("PAYED", await new clsFeatureService().funcGetFeatTypeAsync("MON-FUNC-540"));
        }
    }
}
