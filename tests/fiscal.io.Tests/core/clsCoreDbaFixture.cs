using System;
using System.IO;
using data.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.core
{
    /// <summary>
    /// The runner and the host use the program's own database (clsDbaFactory) and folders
    /// (clsFileManager.BaseFolder), both process-wide: the core tests set them to a fresh SQLite
    /// file and folder and run one at a time, after the tests that run in parallel.
    /// </summary>
    public class clsCoreDbaFixture : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "fiscalio-core-" + Guid.NewGuid().ToString("N"));

        public string DbaFile => Path.Combine(Folder, "fiscal.sqlite");

        public clsCoreDbaFixture()
        {
            Directory.CreateDirectory(Folder);
            clsFileManager.BaseFolder = Folder;
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + DbaFile, "fiscal", "core tests", "CORE-" + Guid.NewGuid().ToString("N"));
            clsFunction.IsService = true;
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    [CollectionDefinition("core", DisableParallelization = true)]
    public class clsCoreCollection : ICollectionFixture<clsCoreDbaFixture>
    {
    }
}
