/*
 * Builds a receiving plug-in at test time and follows it from import to a stored document. The C#
 * source is compiled with CodeDom into MainFile.dll, zipped with SharpCompress and imported by
 * clsPluginService. It is then loaded again through a sync after its extracted folder is removed,
 * and finally run through a PLUGIN channel built by clsInterfaceFactory. A fresh GUID fills the
 * template: it is the assembly GUID and also the Plugin_Guid that ties the channel to the plug-in.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Threading.Tasks;
using data.fiscal.io;
using Microsoft.CSharp;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// A plug-in receiving channel: a small extension (compiled here, imported as a zip holding
    /// MainFile.dll) hands an NF-e over through EventSetChannelIn, and the document is stored.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsPluginChannelTest
    {
        /// <summary>
        /// #GUID appears in the assembly attribute and in the Guid property, so both get the same
        /// value. #XML becomes the sample file's absolute path inside a verbatim string, so
        /// backslashes need no escaping. The receiver method raises EventSetChannelIn with the
        /// file's text and returns the handler's result, which assumes the host has already
        /// subscribed.
        /// </summary>
        private const string _Source = @"using System.Reflection; using plugin.fiscal.io;
[assembly: System.Runtime.InteropServices.Guid(""#GUID"")] [assembly: AssemblyTitle(""Extensao Teste"")] [assembly: AssemblyFileVersion(""1.0.0"")]
[assembly: AssemblyDescription(""teste"")] [assembly: AssemblyCompany(""teste"")]
public class clsMainClass : IPlugin
{
    public string Guid { get { return ""#GUID""; } }
    public string Name { get { return ""Extensao Teste""; } }
    public int TaskFrequency { get { return 0; } }
    public bool IsTaskEnabled { get { return false; } }
    public bool IsChannelSender { get { return false; } }
    public bool IsChannelReceiver { get { return true; } }
    public clsRetFunc funcExecuteTask() { return new clsRetFunc(); }
    public clsRetFunc funcExecuteChannelReceiver(string pChannel) { return EventSetChannelIn(this, new EventSetChannelInEventArgs { Channel = pChannel, XmlContent = System.IO.File.ReadAllText(@""#XML"") }); }
    public clsRetFunc funcExecuteChannelSender(string pChannel, string pFilePath) { return new clsRetFunc(); }
    public event EventOnFiscalChangedHandler EventOnFiscalChanged;
    public event EventOnTagChangedHandler EventOnTagChanged;
    public event EventGetParameterHandler EventGetParameter;
    public event EventSetParameterHandler EventSetParameter;
    public event EventSetChannelInHandler EventSetChannelIn;
}";

        [Fact]
        public async Task PluginReceiver_StoresTheXmlTheExtensionHandsOver()
        {
            string varWork = clsTestServer.funcUseTempProgram();
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = "98765432000110", Nome = "DESTINATARIO TESTE SA" });
            string varGuid = Guid.NewGuid().ToString();
            string varDll = Path.Combine(varWork, "MainFile.dll");
            // The references are System.dll and the assembly holding IPlugin, located from the
            // loaded type, so the plug-in compiles against the same contract the host uses.
            CompilerParameters varOptions = new CompilerParameters(new[] { "System.dll", typeof(plugin.fiscal.io.IPlugin).Assembly.Location }, varDll);
            string varSource = _Source.Replace("#GUID", varGuid).Replace("#XML", Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"));
            CompilerResults varBuild = new CSharpCodeProvider().CompileAssemblyFromSource(varOptions, varSource);
            // The first compiler error, if there is one, becomes the failure message.
            Assert.False(varBuild.Errors.HasErrors, varBuild.Errors.Count > 0 ? varBuild.Errors[0].ToString() : "");
            string varZip = Path.Combine(varWork, "extensao.zip");
            using (SharpCompress.Archives.Zip.ZipArchive varArchive = SharpCompress.Archives.Zip.ZipArchive.Create())
            using (FileStream varZipFile = File.Create(varZip))
            {
                // The entry must be named MainFile.dll. The true argument lets the archive close
                // the file stream it was given.
                varArchive.AddEntry("MainFile.dll", File.OpenRead(varDll), true);
                varArchive.SaveTo(varZipFile, new SharpCompress.Writers.WriterOptions(SharpCompress.Common.CompressionType.Deflate));
            }
            clsReturn varReturn = await new clsPluginService().funcImportAsync(varZip);
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            // an extraction that fails (its binary cannot be read) leaves no folder: once the binary is back, the next sync loads the plug-in
            foreach (string varFolder in Directory.GetDirectories(new clsFileManager().funcGetFolderPath("Plugins"))) Directory.Delete(varFolder, true);
            // With the stored binary gone under the plug-in's GUID, the sync has nothing to
            // extract from and must report an error.
            await new clsDataDocBinary().funcDeleteAsync(varGuid);
            Assert.True((await new clsPluginService().funcSyncAsync()).HasError);
            // Putting the zip back under the same GUID lets the following sync load the plug-in
            // again.
            await new clsDataDocBinary().funcPutAsync(varGuid, varZip);
            varReturn = await new clsPluginService().funcSyncAsync();
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());

            Channel varChannel = new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = "RECEIV", TypeInt = "PLUGIN", Plugin_Guid = varGuid, ForAllCompanies = "X", DocIn = "X", NFeDoc = "X" };
            await new clsDataChannel().funcInsertAsync(varChannel);
            intInterfaceType varReceive = new clsInterfaceFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService());
            Assert.IsType<clsReceiverByPlugin>(varReceive);
            // Raised only for this run and lowered in finally, as the receiver tests do.
            clsFunction.HasStorageSpace = true;
            try
            {
                varReturn = await varReceive.funcExecuteAsync(new TaskAction { DocType = "PLUGIN-ENTRADA", Filial = "" }, "");
            }
            finally
            {
                clsFunction.HasStorageSpace = false;
            }
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            // The literal is the sample file's access key, the same value as _Key in the other
            // channel tests.
            Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", "35240112345678000195550010000012341000012345"));
        }
    }
}
