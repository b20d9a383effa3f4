/*
 * Picks the partner reader from the partner tag and the content: "infCad" gives the
 * registration-query reader, "X509Data" gives the certificate reader, and any other tag gives the
 * DFe reader when the content mentions CNPJ, CPF or idEstrangeiro, otherwise null.
 */
namespace srv.fiscal.io
{
    /// <summary>
    /// Fabrica de objetos xml.
    /// </summary>
    public class clsXmlPartnerFactory
    {

        #region "Methods public"
        
        /// <summary>
        /// Retona uma instancia do objeto.
        /// </summary>
        public intXmlPartner funcGetClass(string pContent, string pTagPartner, string pTagEnder)
        {
            // The tag tests run first and are case-sensitive, so content is ignored for those two
            // tags. The content test is a plain substring match, so "CPF" anywhere in the text is
            // enough.
            if (pTagPartner.Equals("infCad"))
                return new clsXMLPartnerCons(pTagPartner, pTagEnder);
            //----------------------------
            if (pTagPartner.Equals("X509Data"))
                return new clsXMLPartnerCert(pTagPartner, pTagEnder);
            //----------------------------
            if (pContent.Contains("CNPJ") || pContent.Contains("CPF") || pContent.Contains("idEstrangeiro"))
                return new clsXMLPartnerDFe(pTagPartner, pTagEnder);
            //----------------------------
            return null;
        }
        
        #endregion

    }
}
