/*
 * Maps a document type, either as the enum or as its string code, to the matching service:
 * ICMS/IPI or PIS/COFINS.
 */
namespace audit.fiscal.io
{
    public class clsDocFileFactory
    {
        /// <summary>
        /// Anything other than EfdIcmsIpi or EfdPisCofins returns null.
        /// </summary>
        public intDocFile funcGetClass(enDocType pFileType)
        {
            if (pFileType.Equals(enDocType.EfdIcmsIpi))
                return new clsEfdIcmsIpiSrv();

            if (pFileType.Equals(enDocType.EfdPisCofins))
                return new clsEfdPisCofinsSrv();

            return null;
        }

        /// <summary>
        /// The match is exact and case-sensitive, any other string returns null, and a null
        /// argument throws because Equals is called on it.
        /// </summary>
        public intDocFile funcGetClass(string pDocType)
        {
            if (pDocType.Equals("SPED-ICMS-IPI"))
                return new clsEfdIcmsIpiSrv();

            if (pDocType.Equals("SPED-PIS-COFINS"))
                return new clsEfdPisCofinsSrv();

            return null;
        }

    }
}
