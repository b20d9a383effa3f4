/*
 * Builds a partner from a registration-query response and saves it. funcReadData takes the
 * identity, names, address, registration data, dates and query timestamp from the XML under the
 * tags passed to the constructor. funcSaveXmlObjAsync then follows the same path as the
 * certificate reader: a buffer check with the query marker, a load from the database, a merge of
 * non-empty fields and email lists, an insert or update, and buffering. Unlike the certificate
 * reader, it uses a clsDataPartner of its own and gives a new record no email fallback.
 */
using data.fiscal.io;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{

    /// <summary>
    /// Classe responsavel pelas operacoes em partner extraidos de consultas cadastrais.
    /// </summary>
    public class clsXMLPartnerCons : clsAbsXmlPartner, intXmlPartner
    {

        #region "Contructors"

        /// <summary>
        /// The partner factory creates this class when the partner tag is "infCad"; _TagEnder names
        /// the address element read by funcReadAddress.
        /// </summary>
        public clsXMLPartnerCons(string pTagPartner, string pTagEnder)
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
        /// Este who save le os dados completos do partner.
        /// </remarks>
        public async Task<clsReturn> funcSaveXmlObjAsync(string pXmlObject, bool pRetObject)
        {
            // Returned empty when the XML has no ID, or has no name and no email.
            clsReturn varclsReturn = new clsReturn();
            bool varNewRecord = false;
            //--------------------------
            try
            {
                #region << Data structure >>

                // Malformed XML throws here and is recorded in the result by the catch.
                XmlDocument varXmlDocument = new XmlDocument();
                varXmlDocument.PreserveWhitespace = true;
                varXmlDocument.LoadXml(pXmlObject);

                // funcReadData always returns an object, so the ID and content checks below are
                // what reject incomplete responses.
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
                //--------------------------

                #endregion

                if (funcExistInPartnerObjBuffer(varPartner, enSource.SrcCons))
                {
                    // On a buffer hit the freshly read partner is returned, even when pRetObject
                    // is false, and nothing is written.
                    varclsReturn.AddValue(new clsValue("Object", varPartner));
                    //----------------------------
                    return varclsReturn;
                }
                //----------------------------
                clsDataPartner varclsDataPartner = new clsDataPartner();
                //----------------------------
                Partner varPartnerActual = await varclsDataPartner.funcGetItemByKeyAsync(varPartner.ID);
                //----------------------------
                if (varPartnerActual == null)
                {
                    // A new record is inserted with the emails exactly as read.
                    varNewRecord = true;
                }
                else
                {
                    // Every non-empty value from the query overwrites the stored one, and empty
                    // values leave stored data in place; both email fields are excluded because
                    // they are merged below.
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
                    varPartner.EmailSetted = varPartnerActual.EmailSetted;
                    // From here on the merged stored record is what gets saved, buffered and
                    // returned.
                    varPartner = varPartnerActual;
                }

                #region << Save >>

                // The insert or update result is awaited before buffering, so a failed write
                // leaves the buffer unchanged.
                if (varNewRecord)
                    await varclsDataPartner.funcInsertAsync(varPartner);
                else
                    await varclsDataPartner.funcUpdateAsync(varPartner);

                #endregion
                //----------------------------
                this.funcAddInPartnerObjBuffer(varPartner);
                //----------------------------
                if (pRetObject)
                    varclsReturn.AddValue(new clsValue("Object", varPartner));
            }
            catch (Exception ex)
            {
                // Exceptions are collected into the result instead of being rethrown.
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
        private Partner funcReadData(XmlDocument pXmlDocument)
        {
            // Scratch value reused for each date and time read.
            string varOutPut = string.Empty;

            #region << Vars fields >>

            // The CNPJ is preferred and the CPF is the fallback, both taken under the partner tag.
            Partner varPartner = new Partner();
            //----------------------------
            varPartner.ID = this._clsHelper.Get(pXmlDocument, this._TagPartner, "CNPJ");
            //----------------------------
            if (clsFunction.IsEmpty(varPartner.ID))
                varPartner.ID = this._clsHelper.Get(pXmlDocument, this._TagPartner, "CPF");
            //----------------------------
            varPartner.Name = this._clsHelper.Get(pXmlDocument, this._TagPartner, "xNome");
            // funcReadAddress fills the address next; its CodUf is then replaced by whatever Get
            // returns for UF directly under the partner tag.
            varPartner.NmFant = this._clsHelper.Get(pXmlDocument, this._TagPartner, "xFant");
            //----------------------------
            varPartner = this.funcReadAddress(pXmlDocument, varPartner);
            //----------------------------
            varPartner.CodUf = this._clsHelper.Get(pXmlDocument, this._TagPartner, "UF");
            // The registration fields are taken as raw text; code fields such as xRegApur,
            // indCredNFe and cSit are stored without being translated.
            varPartner.InscEst = this._clsHelper.Get(pXmlDocument, this._TagPartner, "IE");
            varPartner.CodCnae = this._clsHelper.Get(pXmlDocument, this._TagPartner, "CNAE");
            varPartner.RegApur = this._clsHelper.Get(pXmlDocument, this._TagPartner, "xRegApur");
            //----------------------------
            varOutPut = this._clsHelper.Get(pXmlDocument, this._TagPartner, "dIniAtiv");
            // Dates are converted through funcGetData on the helper; the same is done for dUltSit
            // and dBaixa.
            varPartner.dIniAtiv = this._clsHelper.funcGetData(varOutPut);
            varOutPut = this._clsHelper.Get(pXmlDocument, this._TagPartner, "dUltSit");
            varPartner.dUltSit = this._clsHelper.funcGetData(varOutPut);
            varOutPut = this._clsHelper.Get(pXmlDocument, this._TagPartner, "dBaixa");
            varPartner.dBaixa = this._clsHelper.funcGetData(varOutPut);
            //----------------------------
            varPartner.IEUnica = this._clsHelper.Get(pXmlDocument, this._TagPartner, "IEUnica");
            varPartner.IEAtual = this._clsHelper.Get(pXmlDocument, this._TagPartner, "IEAtual");
            varPartner.indCredNFe = this._clsHelper.Get(pXmlDocument, this._TagPartner, "indCredNFe");
            varPartner.indCredCTe = this._clsHelper.Get(pXmlDocument, this._TagPartner, "indCredCTe");
            varPartner.CodSit = this._clsHelper.Get(pXmlDocument, this._TagPartner, "cSit");
            //----------------------------
            varOutPut = this._clsHelper.Get(pXmlDocument, "", "dhCons");
            // dhCons is read with an empty parent tag and split into a consultation date and a
            // separate time.
            varPartner.DatCons = this._clsHelper.funcGetData(varOutPut);
            varPartner.HorCons = this._clsHelper.funcGetHora(varOutPut);
            //----------------------------
            varPartner.SrcCons = "X";

            #endregion
            //--------------------------
            return varPartner;
        }

        #endregion

    }
}
