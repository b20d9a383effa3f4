/*
 * Builds a self-signed A1 PFX with the openssl command line in the temporary program folder. It
 * posts the PFX, gzip-compressed and with its password, as JSON to the handler for POST
 * /CERTIFICATE, then looks the certificate up by the company's CNPJ and serial and has it sign. A
 * second test inserts a company without a certificate and runs the 90-day document search task,
 * expecting it to stop at the certificate. The collection attribute keeps these tests from running
 * in parallel with the other classes that share the program database.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using data.fiscal.io;
using Newtonsoft.Json;
using srv.fiscal.io;
using srv.fiscal.io.Integration.ApiServer;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.dfe
{
    /// <summary>
    /// A company's A1 certificate entered through the program's API (POST /CERTIFICATE) is found for
    /// the company and signs; a scan task, which carries the type name, reaches its scan class.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsCertificateScanTest
    {
        /// <summary>
        /// The same CNPJ goes into the certificate subject and SAN and is used by the lookups
        /// below, so all of them must stay equal.
        /// </summary>
        private const string consCNPJ = "11222333000181";

        /// <summary>A self-signed A1 as README shows (openssl; SAN otherName 2.16.76.1.3.3 = CNPJ, policy 2.16.76.1.2.1.51).</summary>
        private static byte[] funcMakePfx(string pFolder)
        {
            // The first openssl command writes a key and a 30-day self-signed certificate as
            // a1.key and a1.crt in pFolder. The second packs them into a1.pfx with password 1234,
            // which the test later uses to open the PFX.
            string varArgs = "req -x509 -newkey rsa:2048 -nodes -keyout a1.key -out a1.crt -days 30 -subj \"/C=BR/O=ICP-Brasil/CN=EMPRESA TESTE LTDA:" + consCNPJ + "\"" +
                " -addext \"subjectAltName=otherName:2.16.76.1.3.3;PRINTABLESTRING:" + consCNPJ + "\" -addext \"certificatePolicies=2.16.76.1.2.1.51\"";
            // The commands run in this order because pkcs12 reads the a1.crt and a1.key files that
            // req writes.
            foreach (string varCmd in new[] { varArgs, "pkcs12 -export -in a1.crt -inkey a1.key -out a1.pfx -passout pass:1234 -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1" })
            {
                // UseShellExecute must be false for stderr to be redirected.
                using (Process varProc = Process.Start(new ProcessStartInfo("openssl", varCmd) { WorkingDirectory = pFolder, UseShellExecute = false, RedirectStandardError = true }))
                {
                    // Stderr is read to the end before waiting, so a full pipe cannot stall the
                    // child process while the test waits for it.
                    varProc.StandardError.ReadToEnd();
                    varProc.WaitForExit();
                    // A nonzero exit code fails the test before the PFX file is read.
                    Assert.Equal(0, varProc.ExitCode);
                }
            }
            return File.ReadAllBytes(Path.Combine(pFolder, "a1.pfx"));
        }

        [Fact]
        public async Task PostCertificate_IsFoundForItsCompany_AndSigns()
        {
            string varFolder = channels.clsTestServer.funcUseTempProgram();
            byte[] varPfx = funcMakePfx(varFolder);
            // The route the program's HTTP API hands POST /CERTIFICATE to (clsWebApiServer keeps one
            // listener per process, so another test's may hold it).
            string varJson = JsonConvert.SerializeObject(new { GZipCert = clsCompress.funcZipBytesToString(varPfx), Password = "1234" });
            intApiRequestData varRoute = new clsApiRequestFactory().funcGetClass(null, new Channel(), new clsTraceService(), "POST", "/CERTIFICATE");
            clsReturn varclsPost = await varRoute.funcExecuteAsync("/CERTIFICATE", varJson);
            Assert.False(varclsPost.HasError, varclsPost.FirstErrorMessage());
            // The serial read from the PFX itself must appear in the route's Object value, which
            // ties the stored certificate to the posted one.
            string varSerial = new X509Certificate2(varPfx, "1234").SerialNumber;
            Assert.Contains(varSerial, varclsPost.GetValue("Object"));

            X509Certificate2 varCert = await clsSrvGeral.funcGetCertificateAsync(new FilialView { CNPJ = consCNPJ, Certificado = varSerial }, true, true);
            Assert.NotNull(varCert);
            Assert.Equal(varSerial, varCert.SerialNumber);
            // The certificate record read by the CNPJ key, with an empty first argument, must
            // carry that CNPJ as CrtIdent.
            Assert.Equal(consCNPJ, (await new clsDataCertificate().funcGetItemByKeyAsync("", consCNPJ)).CrtIdent);

            // The shared Instance finds the full certificate data by serial alone; it must be
            // typed A1 and pass funcCheckSignAsync without error.
            clsSrvCertFull varclsCertFull = await clsSingleCertificates.Instance.funcGetCertDataAsync(varSerial);
            Assert.Equal(ETipoCertificado.A1, varclsCertFull.Tipo);
            clsReturn varclsSign = await varclsCertFull.funcCheckSignAsync();
            Assert.False(varclsSign.HasError, varclsSign.FirstErrorMessage());
        }

        [Fact]
        public async Task ScanTask_TypeName_ReachesItsScanClass()
        {
            channels.clsTestServer.funcUseTempProgram();
            // HasStorageSpace is static; the finally block sets it back to false even when an
            // assert fails.
            clsFunction.HasStorageSpace = true;
            try
            {
                // This company gets no certificate, and its CNPJ is reused as both Filial and
                // DocKey of the task.
                await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = "98765432000198", Nome = "SEM CERTIFICADO", Estado = "35", GetNFeAndEvent = "X", NFeInFirstScan = "X" });
                TaskAction varclsTask = new TaskAction { Action = "BUSCA-DOCS-90-DIAS", DocType = "NFe", Filial = "98765432000198", DocKey = "98765432000198" };

                // The assert checks the message text rather than HasError.
                clsReturn varclsReturn = await new clsTaskFunction(new clsTraceService()).funcBuscaDoc90DiasAsync(varclsTask);

                // clsNFeDistIn ran: it stops at the company's certificate, which this company lacks.
                Assert.Contains("Certificado Digital não encontrado", varclsReturn.funcGetAllMessageResult());
            }
            finally { clsFunction.HasStorageSpace = false; }
        }
    }
}
