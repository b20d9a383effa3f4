/*
 * Shared base for the partner readers. It reads address fields from XML and keeps two process-wide
 * buffers that let subclasses skip database work for partners and partner–branch links they have
 * already handled. Each subclass sets _TagPartner and _TagEnder in its constructor, and those tags
 * drive the reads. The buffers are static, so every instance of every subclass shares them. Each
 * buffer holds at most 200 entries and drops its oldest entry when it grows past that. Buffer
 * methods answer false on error, except when clsFunction.IsAdmin is set, in which case the
 * exception is rethrown.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Base para partners.
    /// </summary>
    public abstract class clsAbsXmlPartner
    {

        #region "Variables"

        /// <summary>
        /// Helper whose Get(document, parent tag, child tag) reads one child value; used for the
        /// address fields here and for the partner fields in the subclasses.
        /// </summary>
        protected clsXmlHelper _clsHelper = new clsXmlHelper();
        /// <summary>
        /// Parent tag for the partner's own fields; stays empty until a subclass constructor
        /// assigns it.
        /// </summary>
        protected string _TagPartner = string.Empty;
        /// <summary>
        /// Parent tag for the address fields read by funcReadAddress; stays empty until a subclass
        /// constructor assigns it.
        /// </summary>
        protected string _TagEnder = string.Empty;
        /// <summary>
        /// Partner data-access object; the certificate subclass uses it to read and write records,
        /// and funcExistInPartnerObjBuffer uses it to compare buffer snapshots.
        /// </summary>
        protected clsDataPartner btk = new clsDataPartner();

        //Buffer de partner certificado
        //Buffer de partner dfe
        protected static SynchronizedCollection<PartnerFilial> _PartFilialBufferList = new SynchronizedCollection<PartnerFilial>();

        //Buffer de partner do servidor fisco c/ tag DFe
        //Buffer de partner de consulta c/ tag infCad
        protected static SynchronizedCollection<clsObjType> _PartnerObjBufferList = new SynchronizedCollection<clsObjType>();

        #endregion

        #region "Methods public"

        /// <summary>
        /// Le endereco no XML.
        /// </summary>
        public Partner funcReadAddress(XmlDocument pXmlDocument, Partner pPartner)
        {
            // Every field comes from a child of _TagEnder and overwrites whatever pPartner already
            // held; the same instance that was passed in is returned, now filled.
            pPartner.Lograd = this._clsHelper.Get(pXmlDocument, this._TagEnder, "xLgr");
            pPartner.Numero = this._clsHelper.Get(pXmlDocument, this._TagEnder, "nro");
            pPartner.Complt = this._clsHelper.Get(pXmlDocument, this._TagEnder, "xCpl");
            pPartner.Bairro = this._clsHelper.Get(pXmlDocument, this._TagEnder, "xBairro");
            pPartner.CodMun = this._clsHelper.Get(pXmlDocument, this._TagEnder, "cMun");
            pPartner.DesMun = this._clsHelper.Get(pXmlDocument, this._TagEnder, "xMun");
            pPartner.CodCep = this._clsHelper.Get(pXmlDocument, this._TagEnder, "CEP");
            pPartner.CodUf = this._clsHelper.Get(pXmlDocument, this._TagEnder, "UF");
            //----------------------------
            return pPartner;
        }
        #region "Buffer"
        /// <summary>
        /// Verifica se Partner está no buffer.
        /// </summary>
        protected bool funcExistInPartnerObjBuffer(Partner pclsPartner, enSource pSource)
        {
            #region << Validations >>

            // A null partner counts as not buffered, so the caller goes on to the database path.
            if (pclsPartner == null)
                return false;

            #endregion
            //--------------------------
            try
            {
                // The lookup matches on the ID after funcGetValue with an empty default; entries
                // are appended and never deduplicated, so FirstOrDefault returns the oldest entry
                // with that ID.
                string varPartner = clsFunction.funcGetValue(pclsPartner.ID, "");
                //----------------------------
                clsObjType varclsObjType = _PartnerObjBufferList.FirstOrDefault(r => clsFunction.IsEqual(r.mPartner, varPartner));
                //----------------------------
                if (varclsObjType == null)
                    return false;
                //----------------------------
                clsObjType varPartnerObjNew = funcGetBufferModel(pclsPartner);
                //----------------------------
                if (pSource == enSource.SrcCert)
                {
                    // The buffered entry must carry the marker of the calling source, and then
                    // btk.funcIsEqual must find it equal to a snapshot built from the incoming
                    // partner (ID plus the three markers). For example, a certificate read has
                    // only SrcCert set, so if the buffered record also has SrcCons "X" the
                    // snapshots differ and the caller saves again.
                    if (clsFunction.IsEmpty(varclsObjType.mSrcCert))
                        return false;
                }
                else if (pSource == enSource.SrcCons)
                {
                    // Same rule for registration-query reads: an entry without a SrcCons marker is
                    // treated as a miss.
                    if (clsFunction.IsEmpty(varclsObjType.mSrcCons))
                        return false;
                }
                else if (pSource == enSource.SrcDFe)
                {
                    // Same rule for document reads marked through SrcDFe.
                    if (clsFunction.IsEmpty(varclsObjType.mSrcDFe))
                        return false;
                }
                //----------------------------
                if (!btk.funcIsEqual(typeof(clsObjType), varPartnerObjNew, varclsObjType))
                    return false;
                //----------------------------
                return true;
            }
            catch (Exception)
            {
                // Any failure during the lookup or comparison means "not buffered", unless IsAdmin
                // is set, in which case it propagates.
                if (clsFunction.IsAdmin)
                    throw;

                return false;
            }
        }
        /// <summary>
        /// Verifica se Partner Filial está no buffer.
        /// </summary>
        protected bool funcExistInPartFilialBuffer(PartnerFilial pclsPartnerFilial)
        {
            #region << Validations >>

            // A null link is never considered buffered.
            if (pclsPartnerFilial == null)
                return false;

            #endregion
            //--------------------------
            try
            {
                // A match needs both the branch and the partner values equal; a buffered entry
                // whose Filial or Partner is null throws here and ends up in the catch.
                return _PartFilialBufferList.Any(r => r.Filial.Equals(pclsPartnerFilial.Filial) &&
                                                      r.Partner.Equals(pclsPartnerFilial.Partner));
            }
            catch (Exception)
            {
                // Errors behave as a miss unless IsAdmin is set.
                if (clsFunction.IsAdmin)
                    throw;
                return false;
            }
        }
        /// <summary>
        /// Inclui partner com filial.
        /// </summary>
        protected async Task<bool> funcSavePartnerFilialAsync(FilialView pclsFilial, Partner pclsPartner)
        {
            #region << Validations >>

            // If either argument is null, nothing is written and the method returns false.
            if (pclsPartner == null)
                return false;
            //----------------------------
            if (pclsFilial == null)
                return false;

            #endregion
            //--------------------------
            PartnerFilial varclsPartnerFilial = new PartnerFilial();
            // The link is keyed by the branch CNPJ and the partner ID, and these same two values
            // are what the buffer check compares. An insert happens only on a buffer miss and is
            // followed by buffering; a failing insert throws to the caller before anything is
            // buffered.
            varclsPartnerFilial.Filial = pclsFilial.CNPJ;
            varclsPartnerFilial.Partner = pclsPartner.ID;
            //----------------------------
            if (funcExistInPartFilialBuffer(varclsPartnerFilial))
                return true;
            //----------------------------
            clsDataPartnerFilial varclsDataPartnerFilial = new clsDataPartnerFilial();
            //----------------------------
            await varclsDataPartnerFilial.funcInsertAsync(varclsPartnerFilial);
            //----------------------------
            this.funcAddInPartFilialObjBuffer(varclsPartnerFilial);
            //--------------------------
            return true;
        }
        /// <summary>
        /// Define os emails.
        /// </summary>
        protected string funcDefineEmail(string pActualEmail, string pNewValue)
        {
            // Both inputs are normalised through funcGetValue with an empty default before
            // merging.
            string varActualEmail = clsFunction.funcGetValue(pActualEmail, "");
            // If the two normalised strings are equal, the actual value is returned as it is,
            // without validation.
            string varNewValue = clsFunction.funcGetValue(pNewValue, "");
            //----------------------------
            if (string.IsNullOrEmpty(varActualEmail) &&
                string.IsNullOrEmpty(varNewValue))
                return string.Empty;
            //----------------------------
            if (varActualEmail.Equals(varNewValue))
                return varActualEmail;
            //----------------------------
            string[] varItens = (varActualEmail + ";" + varNewValue).Split(';');
            string varEmails = string.Empty;
            foreach (string varItem in varItens)
            {
                // The duplicate test is an exact, case-sensitive match against the items already
                // accepted.
                if (clsFunction.funcIsValidEmail(varItem) && !string.IsNullOrEmpty(varItem) &&
                    !varEmails.Split(';').Contains(varItem))
                {
                    if (string.IsNullOrEmpty(varEmails))
                        varEmails = varItem;
                    else
                        varEmails += ";" + varItem;
                }
            }
            //----------------------------
            return varEmails;
        }
        /// <summary>
        /// Adiciona Partner com filial no buffer.
        /// </summary>
        protected bool funcAddInPartFilialObjBuffer(PartnerFilial pclsPartnerFilial)
        {
            // Appends without a duplicate check; once the count passes 200, the entry at index 0
            // (the oldest) is removed.
            try
            {
                #region << Validations >>

                // A null link is not buffered and yields false.
                if (pclsPartnerFilial == null)
                    return false;

                #endregion
                //--------------------------
                _PartFilialBufferList.Add(pclsPartnerFilial);
                //--------------------------
                if (_PartFilialBufferList.Count > 200)
                    _PartFilialBufferList.RemoveAt(0);
                //--------------------------
                return true;
            }
            catch (Exception)
            {
                if (clsFunction.IsAdmin)
                    throw;
                return false;
            }
        }
        /// <summary>
        /// Adiciona partner no buffer.
        /// </summary>
        protected bool funcAddInPartnerObjBuffer(Partner pclsPartnerObj)
        {
            // Stores a snapshot of the ID and source markers rather than the Partner itself, so
            // later changes to the object do not alter the buffer. The cap and eviction are the
            // same as for the branch buffer.
            try
            {
                #region << Validations >>

                // A null partner is not buffered and yields false.
                if (pclsPartnerObj == null)
                    return false;

                #endregion
                //--------------------------
                clsObjType varclsObjType = funcGetBufferModel(pclsPartnerObj);
                _PartnerObjBufferList.Add(varclsObjType);
                //--------------------------
                if (_PartnerObjBufferList.Count > 200)
                    _PartnerObjBufferList.RemoveAt(0);
                //--------------------------
                return true;
            }
            catch (Exception)
            {
                if (clsFunction.IsAdmin)
                    throw;

                return false;
            }
        }
        #endregion

        #endregion

        #region "Methods private"

        /// <summary>
        /// Retorna objeto p buffer.
        /// </summary>
        private clsObjType funcGetBufferModel(Partner pclsPartner)
        {
            // Only the ID and the three source markers go into the snapshot, so the buffer
            // comparison ignores every other partner field.
            clsObjType varclsObjType = new clsObjType();
            varclsObjType.mPartner = pclsPartner.ID;
            varclsObjType.mSrcCert = pclsPartner.SrcCert;
            varclsObjType.mSrcCons = pclsPartner.SrcCons;
            varclsObjType.mSrcDFe = pclsPartner.SrcDFe;
            //----------------------------
            return varclsObjType;
        }

        #endregion

        #region "Classes auxiliares"

        /// <summary>
        /// Class com tipo.
        /// </summary>
        protected class clsObjType
        {
            /// <summary>
            /// Partner.
            /// </summary>
            public string mPartner;
            /// <summary>
            /// Source.
            /// </summary>
            public string mSrcCert;
            /// <summary>
            /// Source.
            /// </summary>
            public string mSrcCons;
            /// <summary>
            /// Source.
            /// </summary>
            public string mSrcDFe;
        }
        /// <summary>
        /// Indica fonte do parceiro.
        /// </summary>
        protected enum enSource
        {
            /// <summary>
            /// Source Cert.
            /// </summary>
            SrcCert = 1,
            /// <summary>
            /// Source DFe.
            /// </summary>
            SrcDFe = 2,
            /// <summary>
            /// Source Cons.
            /// </summary>
            SrcCons = 3
        }

        #endregion

    }
}
