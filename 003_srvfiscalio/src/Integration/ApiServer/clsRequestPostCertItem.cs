/*
 * Stores a client certificate sent through the API. The JSON body carries the certificate
 * compressed as a string, together with its password. The bytes are unzipped and opened as an
 * X509Certificate2 to prove the password works, then saved with the encrypted password and a
 * Certificate built from them. The reply holds only the serial number.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.Integration.ApiServer
{
    public class clsRequestPostCertItem : clsAbsRequestEngine, intApiRequestData
    {
        private clsDataCertContent varclsDataCert = new clsDataCertContent();

        public clsRequestPostCertItem(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, string pHttpRouter)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;

            this.varHttpRouter = pHttpRouter;

            this.varHttpRouter = clsFunction.funcGetValue(this.varHttpRouter, "").ToUpper();
        }

        public async Task<clsReturn> funcExecuteAsync(string pParameter, string pRequest)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsSecurity varclsSecurity = new clsSecurity();

            try
            {
                clsApiPostCertItemModel varclsObject = null;

                try
                {
                    // Malformed JSON ends here with an invalid-content message. A literal null
                    // body deserializes to null and instead fails in the next block, when GZipCert
                    // is read.
                    varclsObject = JsonConvert.DeserializeObject<clsApiPostCertItemModel>(pRequest);
                }
                catch (Exception ex)
                {
                    clsMessage varclsMessage = new clsMessage("E", "INVALID", "Conteúdo inválido.", ex);
                    varclsReturnFunc.AddMessage(varclsMessage);

                    return varclsReturnFunc;
                }

                byte[] varCertificateData = null;
                X509Certificate2 varCertificate;

                // Decompression errors, bad certificate data and a wrong password all surface as
                // the same combined message.
                try
                {
                    varCertificateData = clsCompress.funcUnzipStringToBytes(varclsObject.GZipCert);
                    varCertificate = new X509Certificate2(varCertificateData , varclsObject.Password);
                }
                catch (Exception ex)
                {
                    clsMessage varclsMessage = new clsMessage("E", "INVALID", "Conteúdo inválido e/ou senha incorreta.", ex);
                    varclsReturnFunc.AddMessage(varclsMessage);

                    return varclsReturnFunc;
                }

                CertContent varclsCertContent = new CertContent();
                varclsCertContent.Serial = varCertificate.SerialNumber;
                // Only the encrypted password goes into the stored content, not the plain one.
                varclsCertContent.Password = varclsSecurity.funcEncryptTextSymetric(varclsObject.Password, false);
                // The stream wraps the original certificate bytes that were sent, not a
                // re-exported copy.
                varclsCertContent.Content = new MemoryStream(varCertificateData);

                // The Certificate is derived before the insert, which stores it alongside the
                // content.
                Certificate varCert = await clsSrvGeral.funcGetCertificateAsync(varclsCertContent);

                await varclsDataCert.funcInsertAsync(varclsCertContent, varCert);

                string varJson = JsonConvert.SerializeObject(new { Serial = varCertificate.SerialNumber} );

                // Clear drops anything gathered earlier, so the return carries just the serial.
                varclsReturnFunc.Clear();
                varclsReturnFunc.AddValue(new clsValue("Object", varJson));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }
    }

    public class clsApiPostCertItemModel
    {
        public string GZipCert { get; set; }
        public string Password { get; set; }
        public string Socket { get; set; }
    }
}
