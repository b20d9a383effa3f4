/*
 * Reads identity data out of an X.509 certificate and keeps it in this object's public properties.
 * funcGetData clears those properties, then takes the CNPJ or the CPF path depending on the
 * subject alternative name. It then fills holder, issuer, e-mail, city, state and country from the
 * subject and issuer strings, and sets a type code and an expiry flag. funcFormat turns each
 * extension into text: it parses the subject alternative name and the certificate policies with
 * BouncyCastle and leaves every other extension to the platform's formatter. All later lookups are
 * plain substring searches on that text. CNPJ and CPF come from otherName entries whose hex bytes
 * are filtered down to ASCII digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using data.fiscal.io;
using util.fiscal.io;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace srv.fiscal.io
{
    /// <summary>
    /// Values stay in the properties between calls, so an instance reused for another certificate
    /// keeps old data until funcGetData clears it; single getters overwrite only their own
    /// property.
    /// </summary>
    public class clsBaseAssinatura
    {

        /// <summary>
        /// CNPJ
        /// </summary>
        public string ECNPJ{ get; set; }


        /// <summary>
        /// CPF
        /// </summary>
        public string ECPF{ get; set; }


        /// <summary>
        /// Titular
        /// </summary>
        public string Titular { get; set; }


        /// <summary>
        /// Email
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Cidade
        /// </summary>
        public string Cidade { get; set; }


        /// <summary>
        /// Estado
        /// </summary>
        public string CodUf { get; set; }


        /// <summary>
        /// CodPais
        /// </summary>
        public string CodPais { get; set; }


        /// <summary>
        /// Issuer
        /// </summary>
        public string Issuer { get; set; }


        /// <summary>
        /// TipoPessoa
        /// </summary>
        public ETipoCertificado TipoCert { get; set; }


        /// <summary>
        /// Caminho
        /// </summary>
        public string CaminhoAssinatura { get; set; }

        /// <summary>
        /// Assinado
        /// </summary>
        public bool Assinado { get; set; }

        /// <summary>
        /// ETipoPessoa
        /// </summary>
        public ETipoPessoa TipoPessoa { get; set; }


        protected X509Certificate2 X509 { get; set; }


        /// <summary>
        /// Set by funcGetExpired; true both before the validity period starts and after it ends.
        /// </summary>
        public bool Expired { get; set; }

        /// <summary>
        /// Builds the 100 strings prefix+1 to prefix+100 and reports whether the extension text
        /// contains any of them. As the test is a substring match, it is true for any last
        /// component that starts with a digit from 1 to 9: "Policy Identifier=2.16.76.1.2.1.150"
        /// already matches the candidate ending in ".1". The trailing dot in the prefix keeps the
        /// arcs apart, so "2.16.76.1.2.101.5" does not count here.
        /// </summary>
        private bool CertificadoTipoA1(string _extension)
        {
            //retorna solo da extensão
            var sNumeroOid = "2.16.76.1.2.1.";
            //Gera Lista com Oid
            var arrayCertTipoA1 = new List<string>();
            for (var i = 1; i <= 100; i++) arrayCertTipoA1.Add(sNumeroOid + i);
            foreach (var elemento in arrayCertTipoA1)
                if (_extension.Contains(elemento))
                    return true;

            //Retorna Falso se Não econtra OID para Certificados Tipo A1
            return false;
        }





        /// <summary>
        /// Takes the subject's CN value up to the first colon or comma after it, so a subject
        /// "CN=NAME:123, O=ORG" gives "NAME"; the result is also stored in Titular.
        /// </summary>
        public string funcGetTitular(X509Certificate2 pCert)
        {
            Titular = funcGetValue01(pCert.Subject, "CN=");
            return Titular;
        }

        /// <summary>
        /// Returns the text after the first occurrence of pIdent, ending at the first colon after
        /// it, else the first comma, else the end of the string. The colon is searched across the
        /// whole rest, so "CN=NAME, OU=A:B" gives "NAME, OU=A". Absent pIdent gives empty; if
        /// anything throws, pContent itself is returned, so a null pContent gives null.
        /// </summary>
        private string funcGetValue01(string pContent, string pIdent)
        {
            var strRetorno = string.Empty;
            try
            {
                if (!pContent.Contains( pIdent)) return strRetorno;
                var varStart = pContent.IndexOf(pIdent);
                varStart += pIdent.Length;
                var varEnd = pContent.IndexOf(":", varStart);
                if (varEnd == -1)
                    varEnd = pContent.IndexOf(",", varStart);
                if (varEnd == -1)
                    varEnd = pContent.Length;
                strRetorno = pContent.Substring(varStart, varEnd - varStart);
            }
            catch
            {
                strRetorno = pContent;
            }

            return strRetorno;
        }

        /// <summary>
        /// Like funcGetValue01 but ends only at the next comma or the end, so colons inside the
        /// value are kept; used on the SAN text, where funcFormat separates names with ", ".
        /// </summary>
        private string funcGetValue02(string pContent, string pIdent)
        {
            var strRetorno = string.Empty;
            try
            {
                if (!pContent.Contains(pIdent)) return strRetorno;
                var varStart = pContent.IndexOf(pIdent);
                varStart += pIdent.Length;
                var varEnd = pContent.IndexOf(",", varStart);
                if (varEnd == -1)
                    varEnd = pContent.Length;
                strRetorno = pContent.Substring(varStart, varEnd - varStart);
            }
            catch
            {
                strRetorno = pContent;
            }

            return strRetorno;
        }

        /// <summary>
        /// Same substring test as CertificadoTipoA1 with another prefix; this and the sibling
        /// methods below differ only in the prefix and are tried by funcGetTipo in their source
        /// order.
        /// </summary>
        private bool CertificadoTipoA2(string _extension)
        {
            //retorna solo da extensão
            var sNumeroOid = "2.16.76.1.2.2.";
            //Gera Lista com Oid
            var arrayCertTipoA2 = new List<string>();
            for (var i = 1; i <= 100; i++) arrayCertTipoA2.Add(sNumeroOid + i);
            foreach (var elemento in arrayCertTipoA2)
                if (_extension.Contains(elemento))
                    return true;

            //Retorna Falso se Não econtra OID para Certificados Tipo A2
            return false;
        }

        private bool CertificadoTipoA3(string _extension)
        {
            //retorna solo da extensão
            var sNumeroOid = "2.16.76.1.2.3.";
            //Gera Lista com Oid
            var arrayCertTipoA3 = new List<string>();
            for (var i = 1; i <= 100; i++) arrayCertTipoA3.Add(sNumeroOid + i);
            foreach (var elemento in arrayCertTipoA3)
                if (_extension.Contains(elemento))
                    return true;

            //Retorna Falso se Não econtra OID para Certificados Tipo A3
            return false;
        }

        private bool CertificadoTipoA4(string _extension)
        {
            //retorna solo da extensão
            var sNumeroOid = "2.16.76.1.2.4.";
            //Gera Lista com Oid
            var arrayCertTipoA4 = new List<string>();
            for (var i = 1; i <= 100; i++) arrayCertTipoA4.Add(sNumeroOid + i);
            foreach (var elemento in arrayCertTipoA4)
                if (_extension.Contains(elemento))
                    return true;

            //Retorna Falso se Não econtra OID para Certificados Tipo A4
            return false;
        }

        private bool CertificadoTipoS1(string _extension)
        {
            //retorna solo da extensão
            var sNumeroOid = "2.16.76.1.2.101.";
            //Gera Lista com Oid
            var arrayCertTipoS1 = new List<string>();
            for (var i = 1; i <= 100; i++) arrayCertTipoS1.Add(sNumeroOid + i);
            foreach (var elemento in arrayCertTipoS1)
                if (_extension.Contains(elemento))
                    return true;

            //Retorna Falso se Não econtra OID para Certificados Tipo S1
            return false;
        }

        private bool CertificadoTipoS2(string _extension)
        {
            //retorna solo da extensão
            var sNumeroOid = "2.16.76.1.2.102.";
            //Gera Lista com Oid
            var arrayCertTipoS2 = new List<string>();
            for (var i = 1; i <= 100; i++) arrayCertTipoS2.Add(sNumeroOid + i);
            foreach (var elemento in arrayCertTipoS2)
                if (_extension.Contains(elemento))
                    return true;

            //Retorna Falso se Não econtra OID para Certificados Tipo S2
            return false;
        }

        private bool CertificadoTipoS3(string _extension)
        {
            //retorna solo da extensão
            var sNumeroOid = "2.16.76.1.2.103.";
            //Gera Lista com Oid
            var arrayCertTipoS3 = new List<string>();
            for (var i = 1; i <= 100; i++) arrayCertTipoS3.Add(sNumeroOid + i);
            foreach (var elemento in arrayCertTipoS3)
                if (_extension.Contains(elemento))
                    return true;

            //Retorna Falso se Não econtra OID para Certificados Tipo S3
            return false;
        }

        private bool CertificadoTipoS4(string _extension)
        {
            //retorna solo da extensão
            var sNumeroOid = "2.16.76.1.2.104.";
            //Gera Lista com Oid
            var arrayCertTipoS4 = new List<string>();
            for (var i = 1; i <= 100; i++) arrayCertTipoS4.Add(sNumeroOid + i);
            foreach (var elemento in arrayCertTipoS4)
                if (_extension.Contains(elemento))
                    return true;

            //Retorna Falso se Não econtra OID para Certificados Tipo S4
            return false;
        }

        private bool CertificadoTipoT3(string _extension)
        {
            //retorna solo da extensão
            var sNumeroOid = "2.16.76.1.2.303.";
            //Gera Lista com Oid
            var arrayCertTipoT3 = new List<string>();
            for (var i = 1; i <= 100; i++) arrayCertTipoT3.Add(sNumeroOid + i);
            foreach (var elemento in arrayCertTipoT3)
                if (_extension.Contains(elemento))
                    return true;

            //Retorna Falso se Não econtra OID para Certificados Tipo T3
            return false;
        }

        private bool CertificadoTipoT4(string _extension)
        {
            //retorna solo da extensão
            var sNumeroOid = "2.16.76.1.2.304.";
            //Gera Lista com Oid
            var arrayCertTipoT4 = new List<string>();
            for (var i = 1; i <= 100; i++) arrayCertTipoT4.Add(sNumeroOid + i);
            foreach (var elemento in arrayCertTipoT4)
                if (_extension.Contains(elemento))
                    return true;

            //Retorna Falso se Não econtra OID para Certificados Tipo T4
            return false;
        }



        /// <summary>
        /// Texto da extensão na forma do Windows, que as leituras acima procuram: o nome alternativo
        /// como "Other Name:2.16.76.1.3.3=04 0e 31 ...", "RFC822 Name=..." e as políticas como
        /// "Certificate Policy:Policy Identifier=2.16.76.1.2.1.x". O Mono formata o otherName como
        /// "Unknown (160)=..." e as políticas em hexa, então estas duas são lidas do RawData.
        /// </summary>
        private string funcFormat(System.Security.Cryptography.X509Certificates.X509Extension pExtension)
        {
            // Subject alternative name: each otherName becomes "Other Name:", its type OID, "="
            // and the DER bytes of the tagged value as uppercase hex separated by spaces, tag and
            // length bytes included. Rfc822 names get "RFC822 Name=". Entries are joined with ",
            // ", which the CNPJ and CPF readers use as the end of a hex run.
            if (pExtension.Oid.Value == "2.5.29.17")
                return string.Join(", ", GeneralNames.GetInstance(Asn1Object.FromByteArray(pExtension.RawData)).GetNames().Select(r =>
                    r.TagNo == GeneralName.OtherName ? "Other Name:" + Asn1Sequence.GetInstance(r.Name)[0] + "=" + BitConverter.ToString(Asn1TaggedObject.GetInstance(Asn1Sequence.GetInstance(r.Name)[1]).GetObject().GetEncoded()).Replace("-", " ")
                    : r.TagNo == GeneralName.Rfc822Name ? "RFC822 Name=" + r.Name : r.ToString()));

            // Certificate policies: one "Certificate Policy:Policy Identifier=<oid>" per policy,
            // joined with ", "; this is the text the CertificadoTipo tests search.
            if (pExtension.Oid.Value == "2.5.29.32")
                return string.Join(", ", CertificatePolicies.GetInstance(Asn1Object.FromByteArray(pExtension.RawData)).GetPolicyInformation().Select(r => "Certificate Policy:Policy Identifier=" + r.PolicyIdentifier.Id));

            // Any other extension uses the platform's text, on a single line.
            return pExtension.Format(false);
        }

        /// <summary>
        /// Reads the CNPJ from the otherName with OID 2.16.76.1.3.3. With no SAN extension it
        /// returns empty and leaves ECNPJ and TipoPessoa untouched. Otherwise it stores the result
        /// and sets PessoaJuridica, even when no CNPJ was found.
        /// </summary>
        public string funcGetCNPJ(X509Certificate2 Cert)
        {

            var strCNPJ = string.Empty;

            var varX509Extension = Cert.Extensions["2.5.29.17"];
            if (varX509Extension == null)
                return string.Empty;
            var varIdent = funcFormat(varX509Extension);
            if (!string.IsNullOrEmpty(varIdent) && varIdent.Contains("2.16.76.1.3.3"))
            {
                //cnpj 
                var varIndex = varIdent.IndexOf("2.16.76.1.3.3=") + 14;
                // 14 is the length of "2.16.76.1.3.3=", so varIndex points at the first hex byte;
                // the run ends at the ", " before the next name or at the end of the text.
                var varEnd = varIdent.IndexOf(",", varIndex);
                var varHexa = string.Empty;
                if (varEnd >= 0)
                {
                    varHexa = varIdent.Substring(varIndex, varEnd - varIndex);
                }
                else
                {
                    varHexa = varIdent.Substring(varIndex);
                }

                var varByteN = new List<byte>();
                // Splits "04 0E 31 ..." into byte tokens; a token that is not hex makes byte.Parse
                // throw out of the method.
                var varChars = varHexa.Split(' ');
                foreach (var item in varChars)
                {
                    var varByte1 = byte.Parse(item, System.Globalization.NumberStyles.HexNumber);
                    // Keeps only bytes 0x30 to 0x39, the ASCII digits, which drops the DER tag and
                    // length; a tag 04 and length 0E followed by 14 digit bytes leaves exactly
                    // those 14 digits.
                    if (varByte1 >= 0x30 && varByte1 <= 0x39) varByteN.Add(varByte1);
                }

                // Any digit count other than 14 leaves the CNPJ empty.
                if (varByteN.Count == 14)
                {
                    strCNPJ = Encoding.ASCII.GetString(varByteN.ToArray());
                }
            }

          

            ECNPJ = strCNPJ;
            TipoPessoa = ETipoPessoa.PessoaJuridica;
            return ECNPJ;
        }


        /// <summary>
        /// Tries the otherName with OID 2.16.76.1.3.1 first and falls back to the subject text only
        /// when that gives an empty string; each path sets ECPF and PessoaFisica when it finds a
        /// value.
        /// </summary>
        public string funcGetCPF(X509Certificate2 Cert)
        {
            var varCNPJ = funcGetCNPJBasedOnOIDC(Cert);
            
            if (!string.IsNullOrEmpty(varCNPJ)) //Encontrou CPF no OIDC
            {
                return varCNPJ;
            }
            else
            {
                var varResult = funcGetCPFBaseOnText(Cert);
                return varResult;
            }
            
        }
        /// <summary>
        /// Same hex-to-digit decoding as funcGetCNPJ, but for OID 2.16.76.1.3.1 and exactly 11
        /// digits. When the SAN exists it always overwrites ECPF, possibly with empty, and sets
        /// PessoaFisica, so a failed match still leaves that type before the text fallback runs.
        /// </summary>
        private string funcGetCNPJBasedOnOIDC(X509Certificate2 Cert)
        {

            var strCNPJ = string.Empty;

            var varX509Extension = Cert.Extensions["2.5.29.17"];
            if (varX509Extension == null)
                return string.Empty;

            var varIdent = funcFormat(varX509Extension);
            if (!string.IsNullOrEmpty(varIdent) && varIdent.Contains("2.16.76.1.3.1"))
            {
                var varIndex = varIdent.IndexOf("2.16.76.1.3.1=") + 14;
                var varEnd = varIdent.IndexOf(",", varIndex);
                var varHexa = string.Empty;
                if (varEnd >= 0)
                {
                    varHexa = varIdent.Substring(varIndex, varEnd - varIndex);
                }
                else
                {
                    varHexa = varIdent.Substring(varIndex);
                }

                var varByteN = new List<byte>();
                var varChars = varHexa.Split(' ');
                foreach (var item in varChars)
                {
                    var varByte1 = byte.Parse(item, System.Globalization.NumberStyles.HexNumber);
                    if (varByte1 >= 0x30 && varByte1 <= 0x39) varByteN.Add(varByte1);
                }
                // More or fewer than 11 digits gives empty, which sends funcGetCPF to the subject
                // text.
                if (varByteN.Count == 11)
                {
                    strCNPJ = Encoding.ASCII.GetString(varByteN.ToArray());
                }
            }

            ECPF = strCNPJ;
            TipoPessoa = ETipoPessoa.PessoaFisica;
           
            return ECPF;
        }


      

        /// <summary>
        /// Takes the first comma-separated part of the subject's distinguished name and returns
        /// what lies between its first and second colon, so "CN=NAME:123" gives "123". With no
        /// colon there it returns empty and leaves ECPF and TipoPessoa as they were.
        /// </summary>
        private string funcGetCPFBaseOnText(X509Certificate2 Cert)
        {

            var varStr = Cert.SubjectName.Name.Split(',');
            if (!varStr[0].Contains(":"))
            {
                //CNPJ PK
                return string.Empty;
            }

            var strCpf2 = varStr[0].Split(':')[1];
            ECPF = strCpf2;
            TipoPessoa = ETipoPessoa.PessoaFisica;
            return ECPF;
        }



        public void funcGetData(X509Certificate2 pCert)
        {
            // Clears the fields first so that values from a previous certificate do not survive.
            // When there is no SAN extension the method returns early with them cleared.
            TipoCert = ETipoCertificado.Indefinido;
            TipoPessoa = default(ETipoPessoa);
            Titular = string.Empty;
            Issuer = string.Empty;
            Expired = false;
            ECPF = string.Empty;
            ECNPJ = string.Empty;
            Email = string.Empty;
            Cidade = string.Empty;
            CodUf = string.Empty;
            CodPais = string.Empty;


            var varX509Extension = pCert.Extensions["2.5.29.17"];
            if (varX509Extension == null)
                return;
            var varIdent = funcFormat(varX509Extension);

            // The presence of OID 2.16.76.1.3.3 in the SAN text alone picks the CNPJ path; every
            // other certificate with a SAN goes through the CPF path.
            if (!string.IsNullOrEmpty(varIdent) && varIdent.Contains("2.16.76.1.3.3")) funcGetCNPJ(pCert);
            else funcGetCPF(pCert);
            
            // These readers don't depend on each other's results; funcGetEmail formats the SAN
            // again and funcGetTipo formats every extension.
            funcGetTitular(pCert);
            funcGetIssuer(pCert);
            funcGetTipo(pCert);
            funcGetEmail(pCert);
            funcGetCidade(pCert);
            funcGetCodUf(pCert);
            funcGetCodPais(pCert);
            funcGetExpired(pCert);
        }

        /// <summary>
        /// NotAfter and NotBefore are local times, matching DateTime.Now, so the flag is true
        /// outside the validity period and false inside it.
        /// </summary>
        private void funcGetExpired(X509Certificate2 pCert)
        {
            if (pCert.NotAfter < DateTime.Now)
                Expired = true;
            else if (pCert.NotBefore > DateTime.Now)
                Expired = true;
            else
                Expired = false;
        }

        /// <summary>
        /// Looks for "RFC822=" first and then "RFC822 Name=", the form funcFormat writes; the value
        /// runs to the next comma. Without a SAN, Email keeps its earlier value.
        /// </summary>
        private void funcGetEmail(X509Certificate2 pCert)
        {
            var varX509Extension = pCert.Extensions["2.5.29.17"];
            if (varX509Extension == null)
                return;
            var varIdent = funcFormat(varX509Extension);
            Email = funcGetValue02(varIdent, "RFC822=");
            if(clsFunction.IsEmpty(Email))
                      Email = funcGetValue02(varIdent, "RFC822 Name=");

        }

        private void funcGetCidade(X509Certificate2 pCert)
        {
            Cidade = funcGetValue01(pCert.Subject, "L=");
        }

        /// <summary>
        /// Stores the subject's S= value in CodUf and also returns it; the key is found by plain
        /// substring search, so the first "S=" in the subject is used.
        /// </summary>
        public string funcGetCodUf(X509Certificate2 pCert)
        {
            CodUf = funcGetValue01(pCert.Subject, "S=");
            return CodUf;
        }

        /// <summary>
        /// The value ends at the first colon or comma after "C=", as in funcGetValue01.
        /// </summary>
        private void funcGetCodPais(X509Certificate2 pCert)
        {
            CodPais = funcGetValue01(pCert.Subject, "C=");
        }

        /// <summary>
        /// Reads CN from the issuer name, not the subject.
        /// </summary>
        private void funcGetIssuer(X509Certificate2 pCert)
        {
            Issuer = funcGetValue01(pCert.Issuer, "CN=");
        }

        /// <summary>
        /// Resets TipoCert, then tests each formatted extension in the order A1, A2, A3, A4, S1,
        /// S2, S3, S4, T3, T4 and stops at the first extension that matches. After an S2 match the
        /// loop goes on: a later extension matching any type replaces it, and one matching none
        /// leaves S2. So an S2 policy extension followed by one with an A1 identifier ends as A1.
        /// </summary>
        public ETipoCertificado funcGetTipo(X509Certificate2 _item)
        {
            var varX509ExtensionEnumerator = _item.Extensions.GetEnumerator();
            TipoCert = ETipoCertificado.Indefinido;
            while (varX509ExtensionEnumerator.MoveNext())
            {
                var varIdent = funcFormat(varX509ExtensionEnumerator.Current);
                //Verifica se o Certificado é do tipo A1 de acordo com as (OIDs da Serasa)
                if (CertificadoTipoA1(varIdent))
                {
                    TipoCert = ETipoCertificado.A1;
                    break;
                }

                if (CertificadoTipoA2(varIdent))
                {
                    TipoCert = ETipoCertificado.A2;
                    break;
                }

                if (CertificadoTipoA3(varIdent))
                {
                    TipoCert = ETipoCertificado.A3;
                    break;
                }

                if (CertificadoTipoA4(varIdent))
                {
                    TipoCert = ETipoCertificado.A4;
                    break;
                }

                if (CertificadoTipoS1(varIdent))
                {
                    TipoCert = ETipoCertificado.S1;
                    break;
                }

                if (CertificadoTipoS2(varIdent))
                {
                    TipoCert = ETipoCertificado.S2;
                    continue;
                }

                if (CertificadoTipoS3(varIdent))
                {
                    TipoCert = ETipoCertificado.S3;
                    break;
                }

                if (CertificadoTipoS4(varIdent))
                {
                    TipoCert = ETipoCertificado.S4;
                    break;
                }

                if (CertificadoTipoT3(varIdent))
                {
                    TipoCert = ETipoCertificado.T3;
                    break;
                }

                if (CertificadoTipoT4(varIdent))
                {
                    TipoCert = ETipoCertificado.T4;
                    break;
                }
            }

            // Indefinido when no extension matched.
            return TipoCert;
        }

    }
}
