namespace srv.fiscal.io.Connect.AuditorNet.Models
{
    /// <summary>
    /// Record for a manifest document pulled from the external accounting system; the constants
    /// name the id, key and date columns used to query it.
    /// </summary>
    public class FATMANIF
    {
        public const string ID_COLUMN = "CONT_MANIFESTO";
        public const string KEY_COLUMN = "CHAVEACESSOMDFE";
        public const string DATE_COLUMN = "DATAEMISSAO";

        /// <summary>
        /// Id do documento fiscal (SLF)
        /// </summary>
        public int CONT_MANIFESTO { get; set; }
        public int USUARIO { get; set; }
        public string DATAEMISSAO { get; set; }
        public string DATAENVIO { get; set; }
        /// <summary>
        /// Chave do documento fiscal
        /// </summary>
        public string CHAVEACESSOMDFE { get; set; }
    }
}
