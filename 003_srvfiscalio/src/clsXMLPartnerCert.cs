/*
 * Builds a partner from the signing certificate carried in an XML signature's X509Data and saves
 * it. funcSaveXmlObjAsync parses the XML, and funcReadData takes the ID (CNPJ, else CPF), holder
 * name, certificate email, city and UF from the certificate. The base buffer check then skips
 * persistence when an equal snapshot with a certificate marker is found. Otherwise the stored
 * record is loaded through btk, non-empty fields and both email lists are merged into it, the
 * record is inserted or updated, and it is buffered. Failures end up inside the returned clsReturn
 * instead of being thrown.
 */
using data.fiscal.io;
using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Text;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{

    /// <summary>
    /// Classe responsavel pelas operacoes em partner extraidos de cert.
    /// </summary>
    public class clsXMLPartnerCert : clsAbsXmlPartner, intXmlPartner
    {

        #region "Contructors"

        /// <summary>
        /// The tags go into the base fields; the partner factory creates this class when the
        /// partner tag is "X509Data".
        /// </summary>
        public clsXMLPartnerCert(string pTagPartner, string pTagEnder)
        {
            this._TagPartner = pTagPartner;
            this._TagEnder = pTagEnder;
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// Grava o XML do Partner.
        /// </summary>
        /// <remarks>
        /// Este who save é restrito ao certificado apenas.
        /// </remarks>
        public async Task<clsReturn> funcSaveXmlObjAsync(string pXmlObject, bool pRetObject)
        {
            // Returned with no value when the certificate is unreadable, has no ID, or has no name
            // and no email, so nothing is saved in those cases.
            clsReturn varclsReturn = new clsReturn();
            bool varNewRecord = false;
            //--------------------------
            try
            {
                #region << Data structure >>

                // A malformed input makes LoadXml throw, and the catch below records the exception
                // in the result.
                XmlDocument varXmlDocument = new XmlDocument();
                varXmlDocument.PreserveWhitespace = true;
                varXmlDocument.LoadXml(pXmlObject);

                // Null means the XML could not be re-parsed or the certificate could not be read.
                Partner varPartner = this.funcReadData(varXmlDocument);
                //----------------------------
                if (varPartner == null)
                    return varclsReturn;
                //----------------------------
                if (clsFunction.IsEmpty(varPartner.ID))
                    return varclsReturn;
                //----------------------------
                if (clsFunction.IsEmpty(clsFunction.funcGetValue(varPartner.Name, "") + clsFunction.funcGetValue(varPartner.Email, "") + clsFunction.funcGetValue(varPartner.EmailCert, "")))
                    return varclsReturn;

                #endregion
                //----------------------------
                if (funcExistInPartnerObjBuffer(varPartner, enSource.SrcCert))
                {
                    // On a buffer hit the value is the partner just read from the certificate, not
                    // the stored record, and it is added even when pRetObject is false.
                    varclsReturn.AddValue(new clsValue("Object", varPartner));
                    //----------------------------
                    return varclsReturn;
                }
                //----------------------------
                Partner varPartnerActual = await btk.funcGetItemByKeyAsync(varPartner.ID);
                //----------------------------
                if (varPartnerActual == null)
                {
                    // New record: when there is no contact email, it falls back to the certificate
                    // email.
                    varNewRecord = true;
                    //----------------------------
                    if (clsFunction.IsEmpty(varPartner.Email))
                        varPartner.Email = varPartner.EmailCert;
                }
                else
                {
                    // Copies each non-empty incoming value onto the stored record, so fields the
                    // certificate does not supply, such as InscEst, keep their stored values. Both
                    // email fields are skipped here because they are merged below.
                    foreach (PropertyInfo varProperty in typeof(Partner).GetProperties())
                    {
                        string varPropertyNew = (string)varProperty.GetValue(varPartner);
                        string varPropertyBase = (string)varProperty.GetValue(varPartnerActual);
                        //--------------------------
                        // The emails are merged with the stored ones below, so they are not
                        // overwritten here.
                        if (!clsFunction.IsEmpty(varPropertyNew) &&
                            varProperty.Name != nameof(Partner.Email) && varProperty.Name != nameof(Partner.EmailCert))
                            varProperty.SetValue(varPartnerActual, varPropertyNew);
                    }
                    //----------------------------
                    varPartnerActual.EmailCert = this.funcDefineEmail(varPartnerActual.EmailCert, varPartner.EmailCert);
                    //----------------------------
                    if (clsFunction.IsEmpty(varPartnerActual.Email))
                        varPartnerActual.Email = varPartnerActual.EmailCert;
                    //----------------------------
                    varPartnerActual.Email = this.funcDefineEmail(varPartnerActual.Email, varPartner.Email);
                    //----------------------------
                    varPartner = varPartnerActual;
                }

                #region << Save >>

                // The stored record, now merged, is what gets updated, and it is also what gets
                // buffered and returned.
                if (varNewRecord)
                    await btk.funcInsertAsync(varPartner);
                else
                    await btk.funcUpdateAsync(varPartner);

                #endregion
                //----------------------------
                this.funcAddInPartnerObjBuffer(varPartner);
                //----------------------------
                if (pRetObject)
                    varclsReturn.AddValue(new clsValue("Object", varPartner));
            }
            catch (Exception ex)
            {
                // Any exception, including a failed save, is added to the result; the partner is
                // then not buffered.
                varclsReturn.AddException(ex);
            }
            //--------------------------
            return varclsReturn;
        }
        #endregion

        #region "Methods private"

        /// <summary>
        /// Le dados no XML.
        /// </summary>
        private Partner funcReadData(XmlNode pXmlNode)
        {
            // The node is re-parsed into a fresh document; any parse failure yields null instead
            // of an exception.
            XmlDocument varXmlDocument = new XmlDocument();
            varXmlDocument.PreserveWhitespace = true;
            //--------------------------------------
            try
            {
                varXmlDocument.LoadXml(pXmlNode.OuterXml);
            }
            catch
            {
                return null;
            }

            #region << Lettura do certificado X509 Data >>

            // Holds the values extracted from the certificate by funcGetData.
            clsBaseAssinatura varclsBaseAssinatura = new clsBaseAssinatura();
            //----------------
            try
            {
                // The certificate text is read from X509Certificate under X509Data whatever
                // _TagPartner holds, and its ASCII bytes are handed to X509Certificate2; any
                // failure while reading or parsing returns null.
                string varCertificateData = this._clsHelper.Get(varXmlDocument, "X509Data", "X509Certificate");
                X509Certificate2 varX509Certificate2 = new X509Certificate2(System.Text.Encoding.ASCII.GetBytes(varCertificateData));
                varclsBaseAssinatura.funcGetData(varX509Certificate2);
            }
            catch
            {
                return null;
            }
            //----------------
            if (varclsBaseAssinatura == null)
                return null;
            //----------------

            #endregion
            #region << Define valores >>

            Partner varclsPartner = new Partner();
            // The company CNPJ is preferred; the CPF is used only when the CNPJ is null or empty.
            varclsPartner.ID = varclsBaseAssinatura.ECNPJ;
            //----------------
            if (string.IsNullOrEmpty(varclsPartner.ID))
                varclsPartner.ID = varclsBaseAssinatura.ECPF;
            //----------------
            varclsPartner.Name = varclsBaseAssinatura.Titular;
            // The trade name is set to the holder name, since the certificate carries no separate
            // one.
            varclsPartner.NmFant = varclsBaseAssinatura.Titular;
            // This is kept in EmailCert, not Email; the save path decides how it reaches Email.
            varclsPartner.EmailCert = varclsBaseAssinatura.Email;
            // The email is lowercased when the certificate has one, and stays null otherwise.
            varclsPartner.EmailCert = varclsPartner.EmailCert?.ToLower();
            //----------------
            varclsPartner.DesMun = varclsBaseAssinatura.Cidade;
            // A UF longer than two characters is cleared, so only two-letter state codes survive;
            // for example, "SP" is kept and "Sao Paulo" becomes empty.
            varclsPartner.CodUf = clsFunction.funcGetValue(varclsBaseAssinatura.CodUf, "");
            //----------------
            if (varclsPartner.CodUf.Length > 2)
                varclsPartner.CodUf = string.Empty;
            //----------------
            varclsPartner.SrcCert = "X";

            #endregion
            //--------------------------
            return varclsPartner;
        }
        #endregion

    }
}
