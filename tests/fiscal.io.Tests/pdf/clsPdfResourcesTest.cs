/*
 * Stores the XML of a sample NFe and of one of its events and inserts the company, document and
 * event rows. The event PDF class then writes a PDF whose text must hold the event text, the
 * protocol and the issuer's name. Other tests write the DANFSe of a stored national NFS-e, and
 * expect an error when none is stored. Each instance gets its own SQLite file and its own
 * clsFileManager.BaseFolder under the temp folder; Dispose removes both and restores the
 * BaseFolder saved at construction.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.pdf
{
    /// <summary>
    /// Event PDFs written from the report templates the service embeds, and the DANFSe of a stored
    /// national NFS-e, on a program database in a temporary SQLite file.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsPdfResourcesTest : IDisposable
    {
        private const string NFeKey = "35240112345678000195550010000012341000012345";
        private const string NFSeKey = "35503082212345678000195000000000001024019876543211";
        private readonly string _DbaFile = Path.Combine(Path.GetTempPath(), "fiscalio-pdf-" + Guid.NewGuid().ToString("N") + ".sqlite");
        private readonly FilialView _clsFilial = new FilialView { CNPJ = "98765432000110", Nome = "DESTINATARIO TESTE SA" };
        private readonly Configuration _clsConfig = new Configuration();
        /// <summary>
        /// Field initializers run before the constructor body, so this saves the static BaseFolder
        /// before it is replaced and lets Dispose put it back.
        /// </summary>
        private readonly string _BaseFolder = clsFileManager.BaseFolder;

        public clsPdfResourcesTest()
        {
            // The database and the file folder are both static settings, so every test instance
            // swaps in fresh ones.
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + _DbaFile, "", "", "PDF-" + Guid.NewGuid().ToString("N"));
            clsFileManager.BaseFolder = Path.Combine(Path.GetTempPath(), "fiscalio-pdf-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            clsDbaFactory.funcSetDba("", "");
            // The temp folder, with the XML and PDF files written into it, is deleted before
            // BaseFolder is restored; an IOException is ignored.
            try { Directory.Delete(clsFileManager.BaseFolder, true); } catch (IOException) { }
            clsFileManager.BaseFolder = _BaseFolder;
            try { File.Delete(_DbaFile); } catch (IOException) { }
        }

        private string funcWriteXml(string pKey, string pXml)
        {
            // The path depends on config, company and key, so the PDF classes find the file again
            // by the same key.
            string varPath = clsDataGeral.funcGetFilePath(_clsConfig, _clsFilial, pKey, false, "XML");
            File.WriteAllText(varPath, pXml, Encoding.UTF8);
            return varPath;
        }

        private static string funcPdfText(string pPath)
        {
            // Code page 1252 maps each byte to a char, so plain strings written into the PDF can
            // be found with Contains.
            return Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(pPath));
        }

        /// <summary>
        /// Each case gives an event type and the text the event PDF must show.
        /// </summary>
        [Theory]
        [InlineData("110111", "Cancelamento por erro de digitacao")]
        [InlineData("210240", "Mercadoria nao entregue ao destinatario")]
        [InlineData("110110", "Corrigir o complemento do endereco")]
        public async Task EventPdf_CarriesTheEventData(string pTpEvento, string pText)
        {
            // Company, document and event rows are stored first, and the same text and protocol
            // also go into the event XML below.
            await new clsDataFilial().funcInsertAsync(new Filial { CNPJ = _clsFilial.CNPJ, Nome = _clsFilial.Nome });
            var varclsDoc = new Document { Filial = _clsFilial.CNPJ, Chave = NFeKey, Model = "55", Num = "1234", Serie = "1", EmitID = "12345678000195", DestinID = _clsFilial.CNPJ };
            await new clsDataDoc().funcInsertAsync(varclsDoc);
            await new clsDataEvent().funcInsertAsync(new Event { Chave = NFeKey, tpEvento = pTpEvento, nSeqEvento = "1", Protc = "135240000012345", xJust = pText, tpAmb = "2" });
            // The NFe XML is stored under the document key; the issuer name asserted later can
            // only come from this sample.
            funcWriteXml(NFeKey, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdf", "data", "nfeProc.xml")));
            // Event files are keyed by document key, event type and sequence; for example, the key
            // followed by -110111-1.
            string varEvtKey = NFeKey + "-" + pTpEvento + "-1";
            // Whatever the event type, the XML carries tpEvento, the text as xCorrecao, and the
            // protocol as nProt with cStat 135.
            funcWriteXml(varEvtKey, "<procEventoNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><evento><infEvento><chNFe>" + NFeKey
                + "</chNFe><tpEvento>" + pTpEvento + "</tpEvento><nSeqEvento>1</nSeqEvento><detEvento><descEvento>Carta de Correcao</descEvento><xCorrecao>" + pText
                + "</xCorrecao></detEvento></infEvento></evento><retEvento><infEvento><cStat>135</cStat><nProt>135240000012345</nProt></infEvento></retEvento></procEventoNFe>");
            // Unlike the document PDFs, this event PDF receives the document row in
            // funcGenerateAsync.
            intPdfObject varclsPdf = new clsPdfFactory().funcGetEventClass(new clsXMLNFeEven(_clsConfig, false), "55");

            clsReturn varclsReturn = await varclsPdf.funcGenerateAsync(_clsFilial, varEvtKey, varclsDoc);

            Assert.False(varclsReturn.HasError, varclsReturn.FirstErrorMessage());
            string varText = funcPdfText(varclsReturn.GetValue("FILEPATH"));
            Assert.Contains(pText, varText);
            Assert.Contains("135240000012345", varText);
            Assert.Contains("EMITENTE TESTE LTDA", varText);
        }

        [Fact]
        public async Task Danfse_WrittenFromTheStoredXml()
        {
            funcWriteXml(NFSeKey, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdf", "data", "nfse.xml")));
            // Model 95 with the NFS-e handler gives the DANFSe class.
            intPdfObject varclsPdf = new clsPdfFactory().funcGetDocClass(new clsXMLNFSeDoc(_clsConfig, false), "95");

            clsReturn varclsReturn = await varclsPdf.funcGenerateAsync(_clsFilial, NFSeKey, null);

            Assert.False(varclsReturn.HasError, varclsReturn.FirstErrorMessage());
            string varText = funcPdfText(varclsReturn.GetValue("FILEPATH"));
            // The provider and taker names must come from the stored sample nfse.xml.
            Assert.Contains("PRESTADOR DE SERVICOS TESTE LTDA", varText);
            Assert.Contains("TOMADOR DE SERVICOS TESTE SA", varText);
        }

        [Fact]
        public async Task Danfse_WithoutStoredXml_IsAnError()
        {
            intPdfObject varclsPdf = new clsPdfFactory().funcGetDocClass(new clsXMLNFSeDoc(_clsConfig, false), "95");

            // Nothing is written under this fresh BaseFolder, so no XML exists for the key.
            clsReturn varclsReturn = await varclsPdf.funcGenerateAsync(_clsFilial, NFSeKey, null);

            Assert.True(varclsReturn.HasError);
        }
    }
}
