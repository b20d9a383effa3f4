/*
 * Writes the XML of a sample NFe, CTe or MDFe to the path the data layer gives for its key.
 * clsPdfFactory then picks the PDF class for the model, and the test checks the PDF it writes. A
 * second test expects an error and no file when no XML is stored for the key. Each test instance
 * points the database factory at a fresh SQLite file in the temp folder, and Dispose clears and
 * deletes it after every test.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.dfe
{
    /// <summary>
    /// DANFE, DACTE and DAMDFE written by the service's PDF classes from the XML stored for a key,
    /// on a program database in a temporary SQLite file.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsPdfDocTest : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives every test its own database file.
        /// </summary>
        private readonly string _DbaFile = Path.Combine(Path.GetTempPath(), "fiscalio-dfe-" + Guid.NewGuid().ToString("N") + ".sqlite");
        private readonly FilialView _clsFilial = new FilialView { CNPJ = "11222333000181", Nome = "Filial de teste" };

        public clsPdfDocTest()
        {
            // This runs in the constructor because xUnit creates a new instance for each test, so
            // every test starts on an empty database.
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + _DbaFile, "", "", "DFE-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            // The factory settings are cleared before the file is deleted; an IOException on
            // delete is ignored so cleanup cannot fail the test.
            clsDbaFactory.funcSetDba("", "");
            try { File.Delete(_DbaFile); } catch (IOException) { }
        }

        private static string funcGetKey(string pXml)
        {
            // Takes the 44 digits that follow the letters of the first Id attribute; with no
            // match, Groups[1].Value is an empty string.
            return Regex.Match(pXml, "Id=\"[A-Za-z]+([0-9]{44})\"").Groups[1].Value;
        }

        /// <summary>The XML handler of the model, which gives the PDF classes the stored XML's path.</summary>
        private static intXmlObject funcGetXmlObject(Configuration pclsConfig, string pModel)
        {
            // Models 57 and 58 choose the CTe and MDFe handlers; any other model, 55 here, falls
            // back to NFe.
            if (pModel == "57") return new clsXMLCTeDoc(pclsConfig, false);
            if (pModel == "58") return new clsXMLMDFeDoc(pclsConfig, false);
            return new clsXMLNFeDoc(pclsConfig, false);
        }

        [Theory]
        [InlineData("nfeProc.xml", "55")]
        [InlineData("cteProc.xml", "57")]
        [InlineData("mdfeProc.xml", "58")]
        public async Task Pdf_WrittenFromTheStoredXml(string pSample, string pModel)
        {
            // Sample files are read from pdf/data under the test output folder.
            string varXml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdf", "data", pSample));
            string varChave = funcGetKey(varXml);
            Configuration varclsConfig = new Configuration();
            // The XML is saved where funcGetFilePath points for this company and key, where the
            // PDF class must find it.
            File.WriteAllText(clsDataGeral.funcGetFilePath(varclsConfig, _clsFilial, varChave, false, "XML"), varXml, Encoding.UTF8);

            intXmlObject varclsXml = funcGetXmlObject(varclsConfig, pModel);
            intPdfObject varclsPdf = new clsPdfFactory().funcGetDocClass(varclsXml, pModel);
            // Any PDF left from an earlier run is deleted first, so funcPdfExist and the header
            // check prove a new file; File.Delete does not throw when the file is absent.
            File.Delete(varclsPdf.funcGetFilePath(_clsFilial, varChave));

            clsReturn varclsReturn = await varclsPdf.funcGenerateAsync(_clsFilial, varChave, null);

            Assert.False(varclsReturn.HasError, varclsReturn.FirstErrorMessage());
            string varPdfPath = varclsReturn.GetValue("FILEPATH");
            Assert.Equal(varclsPdf.funcGetFilePath(_clsFilial, varChave), varPdfPath);
            Assert.True(varclsPdf.funcPdfExist(_clsFilial, varChave));
            // Every PDF file begins with the ASCII bytes %PDF.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(varPdfPath), 0, 4));
        }

        [Fact]
        public async Task Pdf_WithoutStoredXml_IsAnErrorAndNoFile()
        {
            // The test stores no XML for this key.
            string varChave = "35240112345678000195550010000099991000099990";
            intXmlObject varclsXml = funcGetXmlObject(new Configuration(), "55");
            intPdfObject varclsPdf = new clsPdfFactory().funcGetDocClass(varclsXml, "55");

            clsReturn varclsReturn = await varclsPdf.funcGenerateAsync(_clsFilial, varChave, null);

            Assert.True(varclsReturn.HasError);
            Assert.False(varclsPdf.funcPdfExist(_clsFilial, varChave));
        }
    }
}
