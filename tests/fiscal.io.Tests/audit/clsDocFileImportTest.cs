using System;
using System.IO;
using System.Threading.Tasks;
using audit.fiscal.io;
using data.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.audit
{
    /// <summary>
    /// The import job: an EFD ICMS/IPI file read by its 0000 header into one DocFiscal row and its
    /// stored copy, in a fresh SQLite program database.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsDocFileImportTest
    {
        private const string _Cnpj = "12345678000190";

        [Fact]
        public async Task Import_HeaderSavedOnce_FileStored()
        {
            string varFolder = Path.Combine(Path.GetTempPath(), "fiscalio-audit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(varFolder);
            clsFileManager.BaseFolder = varFolder;
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + Path.Combine(varFolder, "fiscal.sqlite"), "fiscal", "audit tests", "AUDIT-" + Guid.NewGuid().ToString("N"));
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = _Cnpj, Nome = "EMPRESA TESTE LTDA", Estado = "SP" });
            string varFile = Path.Combine(varFolder, "efd.txt");
            File.WriteAllLines(varFile, new[] { "|0000|017|1|01052024|31052024|EMPRESA TESTE LTDA|" + _Cnpj + "||SP|111111111111|3550308|||A|1|", "|0001|0|", "|9999|3|" });
            intDocFile varDocFile = new clsDocFileFactory().funcGetClass("SPED-ICMS-IPI");

            clsReturn varReturn = await varDocFile.funcImportAsync(varFile);
            clsReturn varAgain = await varDocFile.funcImportAsync(varFile);

            Assert.False(varReturn.HasError || varAgain.HasError, varReturn.funcGetAllMessageResult(true) + varAgain.funcGetAllMessageResult(true));
            DocFiscal varDoc = await new clsDataDocFiscal().funcGetItemByDocIdntAsync("SPED-ICMS-IPI|" + _Cnpj + "|1|2024.05");
            Assert.Equal(new[] { "SPED-ICMS-IPI", "017", _Cnpj, "1", "2024.05", "NEW", "0", "0" },
                new[] { varDoc.DocType, varDoc.Layout, varDoc.Filial, varDoc.Target, varDoc.DocDate, varDoc.DocStat, varDoc.TErrors, varDoc.TWarnin });
            Assert.Equal(varDoc.DocId, varAgain.GetObject<DocFiscal>("DocFiscal").DocId);
            Assert.Equal(varReturn.GetObject<DocFiscal>("DocFiscal").DocId, varDoc.DocId);
            string varStored = await new clsDataDocBinary().funcGetInLocalAsync(varDoc.DocIdnt, Path.Combine(varFolder, "stored.txt"));
            Assert.Equal(File.ReadAllText(varFile), File.ReadAllText(varStored));
        }
    }
}
