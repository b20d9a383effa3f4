namespace srv.fiscal.io.Connect.AuditorNet.Models
{
    /// <summary>
    /// Record for a transport document pulled from the external accounting system; the constants
    /// name the id, key and date columns used to query it.
    /// </summary>
    public class FATCNHTR
    {
        public const string ID_COLUMN = "CONT_CONHECIMENTO";
        public const string KEY_COLUMN = "CHAVEACESSOCTE";
        public const string DATE_COLUMN = "DATAEMISSAO";

        /// <summary>
        /// Id do documento fiscal (SLF)
        /// </summary>
        public int CONT_CONHECIMENTO { get; set; }
        public int USUARIO { get; set; }
        /// <summary>
        /// Chave do documento fiscal
        /// </summary>
        public string CHAVEACESSOCTE { get; set; }
        public string DATAEMISSAO { get; set; }
        public string DATA { get; set; }
    }
}
