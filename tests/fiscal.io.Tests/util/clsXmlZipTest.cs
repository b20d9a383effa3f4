/*
 * Tests two helpers from util.fiscal.io: clsXmlHelper, which reads a child value from a named
 * section of an XmlDocument and splits a timestamp into a date string and a time string, and
 * clsZipService, which extracts a zip stream into a folder. The zip test builds its archives in
 * memory with funcZip and works in a new temporary folder, which the finally block deletes
 * recursively.
 */
using System.IO;
using System.Xml;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.util
{
    public class clsXmlZipTest
    {
        [Fact]
        public void XmlHelper_ReadsDatesAsDatabaseTextAndNodeValues()
        {
            var varDoc = new XmlDocument();
            varDoc.LoadXml("<NFe><infNFe><ide><mod>55</mod><dhEmi>2024-03-05T14:30:00-03:00</dhEmi></ide><total><vNF>1234.56</vNF></total></infNFe></NFe>");
            var varHelper = new clsXmlHelper();

            // The asserts expect the date in dotted year.month.day form and the clock time exactly
            // as written, without the offset, so the time is not shifted to another zone.
            string varDhEmi = varHelper.Get(varDoc, "ide", "dhEmi", clsXmlHelper.enReturn.Nil);
            Assert.Equal("2024.03.05", varHelper.funcGetData(varDhEmi));
            Assert.Equal("14:30:00", varHelper.funcGetHora(varDhEmi));
            Assert.Equal("55", varHelper.Get(varDoc, "ide", "mod", clsXmlHelper.enReturn.RawValue));
            // mod exists only under ide, so asking the total section for it expects an empty
            // string rather than null or an exception; the lookup stays inside the named section.
            Assert.Equal("", varHelper.Get(varDoc, "total", "mod", clsXmlHelper.enReturn.RawValue));
        }

        [Fact]
        public void ZipService_UnzipsIntoTheFolderAndRefusesEntriesOutsideIt()
        {
            // The random suffix gives each run its own folder.
            string varFolder = Path.Combine(Path.GetTempPath(), "zip" + Path.GetRandomFileName());
            Directory.CreateDirectory(varFolder);
            try
            {
                // funcUnzipFile is expected to return the folder it was given and to recreate the
                // entry's xml subfolder inside it.
                Assert.Equal(varFolder, new clsZipService().funcUnzipFile(funcZip("xml/nota.xml"), varFolder));
                Assert.Equal("<a/>", File.ReadAllText(Path.Combine(varFolder, "xml", "nota.xml")));

                // Any exception type passes; the next line checks that nothing was written to the
                // temp folder's parent, where a "../" entry would land.
                Assert.ThrowsAny<System.Exception>(() => new clsZipService().funcUnzipFile(funcZip("../fora.xml"), varFolder));
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(varFolder), "fora.xml")));
            }
            finally
            {
                Directory.Delete(varFolder, true);
            }
        }

        private static MemoryStream funcZip(string pEntry)
        {
            // Builds a one-entry Deflate zip that holds the text <a/> under the given entry name.
            var varStream = new MemoryStream();
            using (var varArchive = ZipArchive.Create())
            {
                varArchive.AddEntry(pEntry, new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<a/>")), true);
                // LeaveStreamOpen keeps the MemoryStream usable after the archive is disposed at
                // the end of the using block.
                varArchive.SaveTo(varStream, new SharpCompress.Writers.WriterOptions(SharpCompress.Common.CompressionType.Deflate) { LeaveStreamOpen = true });
            }
            // The stream is rewound so the reader starts at the first byte rather than at the end
            // of what was written.
            varStream.Position = 0;
            return varStream;
        }
    }
}
