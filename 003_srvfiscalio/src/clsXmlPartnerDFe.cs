/*
 * Reads a partner's CNPJ or CPF, names, address, contacts and tax numbers from a DFe XML fragment
 * under a configured tag, and stores them in the partner table. funcSaveXmlObjAsync parses the
 * text and reads it through funcReadData. It stops early for a partner without an ID or one
 * already in the partner buffer. Otherwise it merges non-empty XML fields over the stored record,
 * or inserts a new one, then adds the saved partner to the buffer. Callers asking for the object
 * get the partner as read from the XML, not the merged record.
 */
using data.fiscal.io;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsXMLPartnerDFe : clsAbsXmlPartner, intXmlPartner
    {
        private clsDataPartner _clsDataPartner = new clsDataPartner();

        public clsXMLPartnerDFe(string pTagPartner, string pTagEnder)
        {
            _TagPartner = pTagPartner;
            _TagEnder = pTagEnder;
        }

        public async System.Threading.Tasks.Task<clsReturn> funcSaveXmlObjAsync(string pXmlObject, bool pRetObject)
        {
            clsReturn varclsReturn = new clsReturn();
            Partner varPartInXml = default(Partner);
            XmlDocument varXmlDocument = new XmlDocument();

            bool varNewRecord = false;
            try
            {
                varXmlDocument.PreserveWhitespace = true;

                varXmlDocument.LoadXml(pXmlObject);

                varPartInXml = funcReadData(varXmlDocument, _TagPartner, _TagEnder);
                // Null means the fragment could not be parsed again, and an empty result is
                // returned.
                if (varPartInXml == null) return varclsReturn;

                // Without a CNPJ or CPF there is no key to store under, so the partner read is
                // only handed back, and only if asked for.
                if (clsFunction.IsEmpty(varPartInXml.ID))
                {
                    if (pRetObject) varclsReturn.AddValue(new clsValue("Object", varPartInXml));
                    return varclsReturn;
                }

                if (clsFunction.IsEmpty(clsFunction.funcGetValue(varPartInXml.ID, "")
                        + clsFunction.funcGetValue(varPartInXml.Name, "")
                        + clsFunction.funcGetValue(varPartInXml.Email, "")
                        + clsFunction.funcGetValue(varPartInXml.EmailCert, ""))) return varclsReturn;

                // A partner already buffered for the DFe source skips all database work, and it is
                // returned whether or not pRetObject is set.
                if (funcExistInPartnerObjBuffer(varPartInXml, clsAbsXmlPartner.enSource.SrcDFe))
                {
                    varclsReturn.AddValue(new clsValue("Object", varPartInXml));
                    return varclsReturn;
                }

                // The clone takes the merge and save below, leaving varPartInXml as read, which is
                // what the caller gets back.
                Partner varPartToSave = varPartInXml.GetClone();

                Partner varPartInDB = await _clsDataPartner.funcGetItemByKeyAsync(varPartToSave.ID);

                if (varPartInDB == null)
                {
                    varNewRecord = true;
                    // A new partner without an email gets EmailCert as its Email.
                    if (clsFunction.IsEmpty(varPartToSave.Email)) varPartToSave.Email = varPartToSave.EmailCert;
                }
                else
                {
                    System.Reflection.PropertyInfo varPropertyInfo = default(System.Reflection.PropertyInfo);
                    string varValue = string.Empty;
                    string varV = string.Empty;
                    // For a stored partner, each buffered Partner field with a non-empty XML value
                    // overwrites the stored value, and empty XML values keep what is stored.
                    // Example: XML with a name but no IE updates the name and keeps the stored IE.
                    // Email falls back to EmailCert when empty before both emails go through
                    // funcDefineEmail.
                    foreach (ObjFieldBuffer kv in clsObjectBuffer.funcGet<Partner>().Fields)
                    {
                        varPropertyInfo = kv.Property;
                        varValue = (string)varPropertyInfo.GetValue(varPartToSave);
                        varV = (string)varPropertyInfo.GetValue(varPartInDB);
                        if (clsFunction.IsEmpty(varValue)) continue;
                        varPropertyInfo.SetValue(varPartInDB, varValue);
                    }
                    varPartInDB.EmailCert = funcDefineEmail(varPartInDB.EmailCert, varPartToSave.EmailCert);

                    if (string.IsNullOrEmpty(varPartInDB.Email)) varPartInDB.Email = varPartInDB.EmailCert;

                    varPartInDB.Email = funcDefineEmail(varPartInDB.Email, varPartToSave.Email);

                    varPartToSave = varPartInDB;
                }

                if (varNewRecord)
                {
                    await _clsDataPartner.funcInsertAsync(varPartToSave);
                }
                else
                {
                    await _clsDataPartner.funcUpdateAsync(varPartToSave);
                }

                // The saved partner is buffered, so the buffer check above can find it on later
                // calls.
                funcAddInPartnerObjBuffer(varPartToSave);

                if (pRetObject) varclsReturn.AddValue(new clsValue("Object", varPartInXml));
            }
            catch (System.Exception exception)
            {
                varclsReturn.AddException(exception);
            }

            return varclsReturn;
        }

        /// <summary>
        /// Parses the node's outer XML again into a separate document, so the lookups run on the
        /// fragment alone, and returns null if that fails. CNPJ takes priority over CPF for the ID.
        /// </summary>
        private Partner funcReadData(XmlNode pXmlNode, string pTagPartner, string pTagEnder)
        {
            XmlDocument varXmlDocument = new XmlDocument();
            varXmlDocument.PreserveWhitespace = true;

            try
            {
                varXmlDocument.LoadXml(pXmlNode.OuterXml);
            }
            catch
            {
                return null;
            }

            Partner varPartner = new Partner();

            varPartner.ID = _clsHelper.Get(varXmlDocument, pTagPartner, "CNPJ");

            if (clsFunction.IsEmpty(varPartner.ID)) varPartner.ID = _clsHelper.Get(varXmlDocument, pTagPartner, "CPF");

            varPartner.Name = _clsHelper.Get(varXmlDocument, pTagPartner, "xNome");
            varPartner.NmFant = _clsHelper.Get(varXmlDocument, pTagPartner, "xFant");

            varPartner = funcReadAddress(varXmlDocument, varPartner);

            varPartner.Email = _clsHelper.Get(varXmlDocument, pTagPartner, "email");
            varPartner.Email = varPartner.Email.ToLower();
            varPartner.CodISuf = _clsHelper.Get(varXmlDocument, pTagPartner, "ISUF");
            varPartner.CodIMun = _clsHelper.Get(varXmlDocument, pTagPartner, "IM");

            if (clsFunction.IsEmpty(varPartner.CodUf))
            {
                varPartner.CodUf = _clsHelper.Get(varXmlDocument, pTagPartner, "UF");
                varPartner.CodUf = clsFunction.funcGetValue(varPartner.CodUf, "");
            }

            // A UF of more than two characters is dropped: "SP" is kept, and a full state name is
            // cleared.
            if (varPartner.CodUf.Length > 2) varPartner.CodUf = string.Empty;

            varPartner.FoneNum = _clsHelper.Get(varXmlDocument, pTagPartner, "fone");
            // When the partner tag has no fone, a lookup with an empty parent tag is tried across
            // the whole fragment.
            if (clsFunction.IsEmpty(varPartner.FoneNum)) varPartner.FoneNum = _clsHelper.Get(varXmlDocument, "", "fone");

            varPartner.InscEst = _clsHelper.Get(varXmlDocument, pTagPartner, "IE");
            varPartner.CodCnae = _clsHelper.Get(varXmlDocument, pTagPartner, "CNAE");
            varPartner.RegApur = _clsHelper.Get(varXmlDocument, pTagPartner, "CRT");

            varPartner.SrcDFe = "X";

            return varPartner;
        }
    }
}
