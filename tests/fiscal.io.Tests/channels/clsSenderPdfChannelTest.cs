/*
 * Starts eight FOLDER sender channels for the same document at once, each with its own output
 * folder and only the PDF option set. Every one of them builds the document's PDF from the same
 * XML. The test runs three such rounds and checks that every folder gets a complete PDF each time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// The send tasks of one document run side by side (clsTaskManager) and each builds the
    /// document's PDF, the same file in the company folder: every sender still delivers a whole PDF.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsSenderPdfChannelTest
    {
        private const string _Key = "35240112345678000195550010000012341000012345";

        [Fact]
        public async Task SendersOfOneDocumentAtOnce_EachDeliverTheWholePdf()
        {
            string varWork = clsTestServer.funcUseTempProgram();
            FilialView varFilial = new FilialView { CNPJ = "98765432000110", Nome = "DESTINATARIO TESTE SA" };
            await new clsDataFilial().funcInsertAsync(varFilial);
            // The XML is put where the program keeps this company's XML for the key, so the
            // senders find it there.
            string varXml = clsDataGeral.funcGetFilePath(new Configuration(), varFilial, _Key, false, "XML");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"), varXml);
            // Eight output folders, saida1 to saida8, one per sender.
            string[] varFolders = Enumerable.Range(1, 8).Select(r => Directory.CreateDirectory(Path.Combine(varWork, "saida" + r)).FullName).ToArray();

            clsFunction.HasStorageSpace = true;
            try
            {
                // Three rounds give the overlapping builds more than one chance to interfere.
                for (int varRound = 0; varRound < 3; varRound++)
                {
                    // Task.Run starts each send on the thread pool before any is awaited, so the
                    // eight builds overlap; each sender gets a channel with a new ID.
                    clsReturn[] varReturns = await Task.WhenAll(varFolders.Select(r => Task.Run(() => new clsInterfaceFactory().funcGetClass(new Configuration(),
                        new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = "SENDER", TypeInt = "FOLDER", Folder_FolderOut = r, DocOutFisPdfFile = "X" },
                        new clsTraceService()).funcExecuteAsync(new TaskAction { Filial = varFilial.CNPJ }, varXml))));
                    Assert.All(varReturns, r => Assert.False(r.HasError, r.funcGetAllMessageResult()));
                    // A PDF file ends with the %%EOF marker, so a file cut short or partly written
                    // fails this check.
                    Assert.All(varFolders, r => Assert.EndsWith("%%EOF", File.ReadAllText(Path.Combine(r, _Key + ".pdf")).TrimEnd()));
                }
            }
            finally
            {
                clsFunction.HasStorageSpace = false;
            }
        }
    }
}
