using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

using util.fiscal.io;

using Newtonsoft.Json;

using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Holds the data read from one signing certificate. It also keeps a process-wide cache of A3
    /// serial numbers whose private key has already produced a signature.
    /// </summary>
    public class clsSrvCertFull
    {
        /// <summary>
        /// A single static lock, because the list it guards is static and shared by every instance.
        /// </summary>
        private static readonly object varObjLock = new object();
        /// <summary>
        /// Shared by all instances. It holds the serials of A3 certificates that signed the sample
        /// XML. funcAddPinItem adds entries and funcDelPinItem removes them.
        /// </summary>
        private static List<string> _HasPinA3CertList = new List<string>();

        /// <summary>
        ///     Objeto de certificado
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        ///     Titular do certificado
        /// </summary>
        public string Titular { get; set; }

        /// <summary>
        ///     Titular do certificado mascarado para visualização
        /// </summary>
        public string TitularView { get; set; }

        /// <summary>
        ///     CPF do titular do certificado
        /// </summary>
        public string CPF { get; set; }

        /// <summary>
        ///     CPF do titular do certificado mascarado para visualização
        /// </summary>
        public string CPFView { get; set; }

        /// <summary>
        ///     CNPJ do titular do certificado
        /// </summary>
        public string CNPJ { get; set; }

        /// <summary>
        ///     CNPJ do titular do certificado mascarado para visualização
        /// </summary>
        public string CNPJView { get; set; }

        /// <summary>
        ///     Email do titular do certificado
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        ///     Emissor do certificado
        /// </summary>
        public string Issuer { get; set; }

        /// <summary>
        ///     Cidade do titular do certificado
        /// </summary>
        public string Cidade { get; set; }

        /// <summary>
        ///     Código numérico da UF do titular do certificado
        /// </summary>
        public string CodUf { get; set; }

        /// <summary>
        ///     Código numérico do País do titular do certificado
        /// </summary>
        public string CodPais { get; set; }

        /// <summary>
        ///     Se o certificado está expirado ou não
        /// </summary>
        public bool Expired { get; set; }

        /// <summary>
        ///     Tipo de certificado (A1, A3..., Indefinido)
        /// </summary>
        public ETipoCertificado Tipo { get; set; }

        /// <summary>
        ///     Número de serial do certificado
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        ///     Local de instalação do certificado (Local Machine, Current User, Printer...)
        /// </summary>
        public string StoreName { get; set; }

        /// <summary>
        ///     Repositório do certificado (My, Root, AddressBook...)
        /// </summary>
        public string StoreLocation { get; set; }

        /// <summary>
        ///     Se o certificado foi obtido da lista ou do sistema.
        ///     Refere-se ao buffer.
        /// </summary>
        public bool IsFromBuffer { get; set; }

        /// <summary>
        ///     Se o certificado possui chave privada
        /// </summary>
        /// <returns></returns>
        public bool HasPin()
        {
            // Every type other than A3 counts as usable without any check. Only A3 consults the
            // cache, using an exact Equals on SerialNumber, so a null serial never matches.
            if (!Tipo.Equals(ETipoCertificado.A3)) return true;
            return _HasPinA3CertList.Any(r => r.Equals(SerialNumber));
        }

        /// <summary>
        ///     Adiciona a lista para verificar se o certificado possui chave privada... temporariamente!
        ///     Posteriormente será removido da lista.
        /// </summary>
        /// <param name="pSerial"></param>
        private void funcAddPinItem(string pSerial)
        {
            lock (varObjLock)
            {
                // The duplicate check keeps each serial listed and scheduled only once. It
                // compares with clsFunction.IsEqual, while HasPin uses string Equals.
                if (_HasPinA3CertList.Any(r => clsFunction.IsEqual(r, pSerial))) return;
                _HasPinA3CertList.Add(pSerial);
                // Scheduling runs inside the lock and only for a newly added serial. It receives
                // this instance.
                new clsTaskScheduler().funcScheduleWaitCertAsync(this);
            }
        }


        /// <summary>
        ///     Remove da lista o número de serial, removendo a sua verificação de
        ///     se possui chave privada ou não.
        /// </summary>
        /// <param name="pSerial"></param>
        private void funcDelPinItem(string pSerial)
        {
            lock (varObjLock)
            {
                // Removes this instance's SerialNumber, not pSerial.
                _HasPinA3CertList.Remove(SerialNumber);
            }
        }


        /// <summary>
        ///     Verifica se pode usar o certificado.
        ///     Certificados do tipo A3 podem apresentar erro de "requisição de chave privada"
        ///     caso o certificado esteja em processo de leitura de outro documento.
        ///     Algo nativo do padrão X509.
        /// </summary>
        /// <returns></returns>
        public async Task<clsReturn> funcCheckSignAsync()
        {
            // Failures are collected into the returned object instead of thrown. Callers must
            // check HasError.
            var varclsReturnFunc = new clsReturn();
            try
            {
                #region Cria XML

                var varXMLOneDoc = new XmlDocument();
                // Keeps the text exactly as built, so the digest covers only these nodes with no
                // whitespace changes.
                varXMLOneDoc.PreserveWhitespace = true;

                var varNewDecXml = varXMLOneDoc.CreateXmlDeclaration("1.0", "utf-8", null); //Cria declaração  
                // The document is still empty here, so DocumentElement is null. InsertBefore with
                // a null reference appends the declaration, which puts it ahead of the root added
                // next.
                var varNodeDocRaiz = varXMLOneDoc.DocumentElement; //pega o elemento raiz  
                varXMLOneDoc.InsertBefore(varNewDecXml, varNodeDocRaiz);

                var varXMLNode01 = varXMLOneDoc.CreateElement("Event01");
                varXMLNode01.SetAttribute("Versao", "1.00");
                varXMLOneDoc.AppendChild(varXMLNode01);

                var varXMLNode02 = varXMLOneDoc.CreateElement("Event02");
                // This Id becomes the reference URI "#ID0020" below. SignedXml resolves it to this
                // element.
                varXMLNode02.SetAttribute("Id", "ID0020");
                varXMLNode02.InnerText = "Content";
                varXMLNode01.AppendChild(varXMLNode02);

                var strSubject = Certificate.Subject.ToString();
                var strPublicKey = Certificate.GetKeyAlgorithm().ToString();

                #endregion Cria XML

                #region Get Cert Key

                var varSignedXML = new SignedXml(varXMLOneDoc);
                // Reading PrivateKey from a token can block, for example on a PIN prompt or a busy
                // device. Running it on a pool thread lets the wait be bounded. Any exception
                // becomes null, which is handled as an unusable key.
                var varTaskKey = Task.Run(() =>
                {
                    try
                    {
                        return Certificate.PrivateKey;
                    }
                    catch
                    {
                        return null;
                    }
                }); //com 10 segundos já é para ter retornado com esse certificado!


                // On timeout the serial leaves the cache and the exception is turned into an error
                // message by the catch below. The background read is not cancelled and keeps
                // running.
                if (!await varTaskKey.WaitAsync(TimeSpan.FromSeconds(10)))
                {
                    funcDelPinItem(SerialNumber);
                    throw new CryptographicException("Chave Privada não acessível no Certificado Digital.");
                }

                if (varTaskKey.Result != null)
                {
                    // The key is read from the certificate a second time here rather than taken
                    // from the task result.
                    varSignedXML.SigningKey = Certificate.PrivateKey;
                }
                else
                {
                    funcDelPinItem(SerialNumber);
                    throw new CryptographicException("Chave Privada não acessível no Certificado Digital.");
                }

                #endregion Get Cert Key

                #region Set Sign Key

                var varReference = new Reference();
                var varAttribute = varXMLNode02.Attributes;
                // Uses the Id attribute as the fragment reference. If the element had no Id, Uri
                // would stay null.
                foreach (XmlAttribute varAttr in varAttribute)
                {
                    if (varAttr.Name != "Id") continue;
                    varReference.Uri = "#" + varAttr.InnerText;
                    break;
                }

                // The enveloped transform leaves the signature element out of the digest.
                // Canonicalization then normalizes the referenced XML before hashing.
                var varEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform();
                varReference.AddTransform(varEnvelopedSignatureTransform);

                var varC14NTransform = new XmlDsigC14NTransform();
                varReference.AddTransform(varC14NTransform);

                varSignedXML.AddReference(varReference);

                var varX509KeyInfo = new KeyInfo();
                varX509KeyInfo.AddClause(new KeyInfoX509Data(Certificate));
                varSignedXML.KeyInfo = varX509KeyInfo;
                // The signature is computed but never inserted into the document. It is only
                // returned as the "Object" value.
                varSignedXML.ComputeSignature();

                var varXMLNodeSign = varSignedXML.GetXml();
                varclsReturnFunc.AddValue(new clsValue("Object", varXMLNodeSign));

                // The serial is cached only after a signature has actually been computed.
                funcAddPinItem(SerialNumber);

                #endregion Set Sign Key
            }
            catch (CryptographicException pException)
            {
                var varMessage = "Não foi possível concluir a operação de criptografia." + Environment.NewLine;
                varMessage = funcGetExceptData(varMessage, pException.Data);
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, pException, "CERTIFICATE"));
            }
            catch (InvalidOperationException pException)
            {
                var varMessage = "Certificado de autenticação não especificado." + Environment.NewLine;
                varMessage = funcGetExceptData(varMessage, pException.Data);
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, pException, "CERTIFICATE"));
            }
            catch (Exception pException)
            {
                var varMessage = "Erro ao assinar o arquivo XML." + Environment.NewLine;
                varMessage = funcGetExceptData(varMessage, pException.Data);
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, pException, "CERTIFICATE"));
            }

            // Any error removes the serial. A failing A3 certificate then reports HasPin false
            // until a later call signs successfully.
            if (varclsReturnFunc.HasError) funcDelPinItem(SerialNumber);
            return varclsReturnFunc;
        }

        /// <summary>
        ///     Captura as dados de exceção caso exista
        /// </summary>
        /// <param name="pMessage"></param>
        /// <param name="pData"></param>
        /// <returns></returns>
        private string funcGetExceptData(string pMessage, IDictionary pData)
        {
            // Null or empty Data leaves the message unchanged.
            if (pData == null) return pMessage;
            if (pData.Count == 0) return pMessage;
            try
            {
                pMessage += JsonConvert.SerializeObject(pData) + Environment.NewLine;
            }
            catch (Exception pException)
            {
                // If serialization fails, its message is appended instead, so no exception escapes
                // the catch block that called this.
                pMessage += pException.Message;
            }

            return pMessage;
        }
    }
}
