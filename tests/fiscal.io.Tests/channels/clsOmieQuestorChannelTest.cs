/*
 * Runs the receiving and sending channel tasks through clsTaskRunner against two local stubs that
 * are started for the test and disposed at its end: one serves the channel APIs from files under
 * the "apis" folder, the other serves the fiscal API's token from files under "api". The stubs'
 * behaviour is set by writing those files through funcWrite, so _Folder must be set before any
 * write. A receive task with a wrong secret has to fail and store nothing. With the right secret,
 * both sample documents are stored and each gets an OMIE-SAIDA and a QUESTOR-SAIDA send task. The
 * QUESTOR send is then replayed after the token changes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using stubs.ChannelApis;
using stubs.FiscalApi;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// The OMIE receiving channel and the OMIE and QUESTOR sending channels, each task run through
    /// clsTaskRunner as the host runs it, against stubs/ChannelApis (reached at the addresses in the
    /// code through stubs/TlsFront) and stubs/FiscalApi (the Questor token).
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsOmieQuestorChannelTest
    {
        /// <summary>
        /// Used both as the company inserted into the database and as the cnpj in the stub's
        /// app.json, so the received documents belong to a company the program knows.
        /// </summary>
        private const string consCnpj = "98765432000110";
        /// <summary>
        /// Work folder of the current test, returned by funcUseTempProgram; funcWrite resolves its
        /// relative paths against it.
        /// </summary>
        private string _Folder;

        /// <summary>
        /// Creates any missing parent folders first, so a nested stub path can be written in a
        /// single call.
        /// </summary>
        private void funcWrite(string pPath, string pText)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_Folder, pPath)));
            File.WriteAllText(Path.Combine(_Folder, pPath), pText);
        }

        private static async Task<TaskAction> funcRunAsync(TaskAction pclsTask)
        {
            // The configuration is read from the database on each run, so the InstallId and
            // ContactId saved by the test are seen by every task run after that.
            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            // A task lookup that found nothing fails here with a plain assertion instead of inside
            // the runner.
            Assert.NotNull(pclsTask);
            await new clsTaskRunner(varclsConfig, new clsTraceService()).funcExecuteAsync(pclsTask);
            // Returns the same instance it was given, so callers read HasError and Message from it
            // after the run.
            return pclsTask;
        }

        /// <summary>
        /// Inserts a receiving channel with the given secret and sets its pointers, then inserts
        /// and runs the channel's receive task; the channel ID doubles as the task ID.
        /// </summary>
        private static async Task<TaskAction> funcReceiveAsync(string pChannel, string pSecret)
        {
            await new clsDataChannel().funcInsertAsync(new Channel { ID = pChannel, Proposal = "RECEIV", TypeInt = "OMIE", OmieAppKey = "APP-T", OmieAppSecret = pSecret, ForAllCompanies = "X", DocIn = "X", NFeDoc = "X", CTeDoc = "X" });
            // Both pointers start at today's date, in yyyy.MM.dd form, so the receiver asks for
            // the day that the sample XMLs are rewritten to.
            foreach (string varType in new[] { "NFeIn", "CTeIn" })
                await new clsDataChannelPointer().funcUpdateAsync(new ChannelPointer { Channel = pChannel, DFeType = varType, DFePointer = DateTime.Today.ToString("yyyy.MM.dd") });
            return await funcRunAsync(await new clsDataTaskAction().funcInsertAsync(new TaskAction { TaskId = pChannel, Action = "INTEGRAÇÃO", DocType = "OMIE-ENTRADA", Channel = pChannel }));
        }

        [Fact]
        public async Task OmieReceiver_StoresTheDocumentsOfItsDates_AndOmieAndQuestorSendersPostEachOne()
        {
            _Folder = clsTestServer.funcUseTempProgram();
            string varNFe = "35240112345678000195550010000012341000012345", varCTe = "35240111222333000181570010000005671000005678";
            // The stub's app entry accepts only the secret "S"; the OMIEBAD channel below uses
            // another secret, so its receive must fail.
            funcWrite("apis/omie/APP-T/app.json", "{\"app_secret\":\"S\",\"cnpj\":\"" + consCnpj + "\"}");
            // The sample dates are replaced with today's date so both documents fall on the date
            // the pointers ask for.
            foreach (string varName in new[] { "nfeProc.xml", "cteProc.xml" })
                funcWrite("apis/omie/APP-T/xml/" + varName, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pdf", "data", varName))
                    .Replace("2024-01-15", DateTime.Today.ToString("yyyy-MM-dd")).Replace("2024-01-16", DateTime.Today.ToString("yyyy-MM-dd")));
            // The sending stub accepts TOK-T, and the fiscal API stub hands out TOK-T for install
            // INS-T, which is set in the configuration below.
            funcWrite("apis/questor/tokens.txt", "TOK-T");
            funcWrite("api/questor/INS-T.json", "{\"Token\":\"TOK-T\"}");
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = consCnpj, Nome = "DESTINATARIO TESTE SA" });
            // Binding port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so the fiscal API stub can take that port.
            TcpListener varFree = new TcpListener(IPAddress.Loopback, 0);
            varFree.Start();
            string varApiUrl = "http://127.0.0.1:" + ((IPEndPoint)varFree.LocalEndpoint).Port + "/";
            varFree.Stop();
            // Stored as a parameter so the program sends its token requests to the fiscal API
            // stub.
            await new clsDataParameter().funcSetAsync(clsFiscalApi.consApiUrlParam, varApiUrl);
            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            varclsConfig.InstallId = "INS-T";
            varclsConfig.ContactId = "CNT-T";
            await new clsDataConfig().funcUpdateAsync(varclsConfig);
            // Both sender channels take every company and both document types with the XML file,
            // so receiving one document creates one send task per channel.
            await new clsDataChannel().funcInsertAsync(new Channel { ID = "OMIEOUT", Proposal = "SENDER", TypeInt = "OMIE", OmieAppKey = "APP-T", OmieAppSecret = "S", ForAllCompanies = "X", DocIn = "X", NFeDoc = "X", CTeDoc = "X", DocOutFisXmlFile = "X" });
            await new clsDataChannel().funcInsertAsync(new Channel { ID = "QUESTOROUT", Proposal = "SENDER", TypeInt = "QUESTOR", Questor_Ident = "ESC-T", ForAllCompanies = "X", DocIn = "X", NFeDoc = "X", CTeDoc = "X", DocOutFisXmlFile = "X" });

            using (clsChannelApisServer varApis = new clsChannelApisServer("http://127.0.0.1:18701/", Path.Combine(_Folder, "apis")))
            using (clsFiscalApiServer varApi = new clsFiscalApiServer(varApiUrl, Path.Combine(_Folder, "api")))
            {
                varApis.Start();
                varApi.Start();
                // Nothing is saved while this process-wide flag is false, so it is set only around
                // the runs and reset in finally for the tests that follow.
                clsFunction.HasStorageSpace = true;
                try
                {
                    TaskAction varTask = await funcReceiveAsync("OMIEBAD", "ERRADO");
                    // The failed receive must leave the task with its error and must not store the
                    // NFe.
                    Assert.True(varTask.HasError == "X" && varTask.Message.Contains("chave de acesso"), varTask.Message);
                    Assert.Null(await new clsDataDoc().funcGetItemByKeyAsync(consCnpj, varNFe));

                    varTask = await funcReceiveAsync("OMIEIN", "S");
                    Assert.True(varTask.HasError != "X", varTask.Message);
                    TaskAction varQuestorTask = null;
                    foreach (string varKey in new[] { varNFe, varCTe })
                    {
                        Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync(consCnpj, varKey));
                        foreach (string varType in new[] { "OMIE-SAIDA", "QUESTOR-SAIDA" })
                        {
                            // The send tasks already exist in the database, made when the
                            // documents were received; they are looked up by company, action, type
                            // and document key.
                            varTask = await funcRunAsync(await new clsDataTaskAction().funcGetItemByKeyAsync(consCnpj, "INTEGRAÇÃO", varType, varKey));
                            Assert.True(varTask.HasError != "X", varType + " " + varTask.Message);
                            // The NFe's QUESTOR task is kept so it can be run again after the
                            // token changes.
                            if (varKey == varNFe && varType == "QUESTOR-SAIDA") varQuestorTask = varTask;
                        }
                        // The sending stub writes each accepted post under
                        // inserir/company/key.xml.
                        Assert.True(File.Exists(Path.Combine(_Folder, "apis", "questor", "inserir", consCnpj, varKey + ".xml")));
                    }

                    // Questor expires the token: the post refused with it drops the cached one, so
                    // the next post asks the cloud again and carries the new token.
                    funcWrite("apis/questor/tokens.txt", "TOK-U");
                    // The fiscal API stub now hands out the new token too, so a fresh token
                    // request gets TOK-U.
                    funcWrite("api/questor/INS-T.json", "{\"Token\":\"TOK-U\"}");
                    // Deleting the earlier post means the file can only come back from a new
                    // accepted post.
                    File.Delete(Path.Combine(_Folder, "apis", "questor", "inserir", consCnpj, varNFe + ".xml"));
                    // The first run still carries the cached TOK-T and must fail; the second run
                    // of the same task must fetch TOK-U and succeed.
                    varTask = await funcRunAsync(await new clsDataTaskAction().funcInsertAsync(varQuestorTask));
                    Assert.Equal("X", varTask.HasError);
                    varTask = await funcRunAsync(varTask);
                    Assert.True(varTask.HasError != "X", varTask.Message);
                    Assert.True(File.Exists(Path.Combine(_Folder, "apis", "questor", "inserir", consCnpj, varNFe + ".xml")));
                }
                finally
                {
                    clsFunction.HasStorageSpace = false;
                }
            }
            // Checked after both stubs are disposed: the stub keeps a copy of each document under
            // importados/nfe and importados/cte.
            Assert.True(File.Exists(Path.Combine(_Folder, "apis", "omie", "APP-T", "importados", "nfe", varNFe + ".xml")));
            Assert.True(File.Exists(Path.Combine(_Folder, "apis", "omie", "APP-T", "importados", "cte", varCTe + ".xml")));
        }
    }
}
