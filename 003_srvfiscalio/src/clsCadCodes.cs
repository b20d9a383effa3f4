/*
 * Turns the single-character codes of a registration query into Portuguese descriptions: the
 * assessment regime, the situation, and the NF-e and CT-e accreditation. Codes are compared by
 * exact string equality, so a null, empty or unknown code such as "01" or " 1" gives an empty
 * string.
 */
namespace srv.fiscal.io
{
    /// <summary>
    /// Classe responsavel pela tratativa do codigos.
    /// </summary>
    public class clsCadCodes
    {

        #region "Methods"

        /// <summary>
        /// Modelo do Regime de Apuração.
        /// </summary>
        public string funcGetRegApur(string pCode)
        {
            // Maps "1", "2" and "3"; for example, "3" gives "Regime Normal" and "4" gives empty.
            if (string.IsNullOrEmpty(pCode))
                return string.Empty;
            //----------------------------
            if (pCode.Equals("1"))
                return "Simples Nacional";
            if (pCode.Equals("2"))
                return "Simples Nacional, excesso sublimite de receita bruta";
            if (pCode.Equals("3"))
                return "Regime Normal";
            //----------------------------
            return string.Empty;
        }


        /// <summary>
        /// Modelo da situacao do partner.
        /// </summary>
        public string funcGetSituacao(string pCode)
        {
            // Only "0" and "1" are mapped.
            if (string.IsNullOrEmpty(pCode))
                return string.Empty;
            //----------------------------
            if (pCode.Equals("0"))
                return "Não Habilitado";
            if (pCode.Equals("1"))
                return "Habilitado";
            //----------------------------
            return string.Empty;
        }



        /// <summary>
        /// Modelo do credenciamento.
        /// </summary>
        public string funcGetIndCredNFe(string pCode)
        {
            // Maps "0" to "4"; "4" is the case where the tax authority does not report the value.
            if (string.IsNullOrEmpty(pCode))
                return string.Empty;
            //----------------------------
            if (pCode.Equals("0"))
                return "Não credenciado para emissão da NF-e";
            if (pCode.Equals("1"))
                return "Credenciado";
            if (pCode.Equals("2"))
                return "Credenciado com obrigatoriedade para todas operações";
            if (pCode.Equals("3"))
                return "Credenciado com obrigatoriedade parcial";
            if (pCode.Equals("4"))
                return "SEFAZ não fornece a informação";
            //----------------------------
            return string.Empty;
        }



        /// <summary>
        /// Modelo do credenciamento.
        /// </summary>
        public string funcGetIndCredCTe(string pCode)
        {
            // Maps the same codes and texts as the NF-e version, except that the "0" text names
            // CT-e.
            if (string.IsNullOrEmpty(pCode))
                return string.Empty;
            //----------------------------
            if (pCode.Equals("0"))
                return "Não credenciado para emissão da CTe-e";
            if (pCode.Equals("1"))
                return "Credenciado";
            if (pCode.Equals("2"))
                return "Credenciado com obrigatoriedade para todas operações";
            if (pCode.Equals("3"))
                return "Credenciado com obrigatoriedade parcial";
            if (pCode.Equals("4"))
                return "SEFAZ não fornece a informação";
            //----------------------------
            return string.Empty;
        }

        #endregion

    }
}
