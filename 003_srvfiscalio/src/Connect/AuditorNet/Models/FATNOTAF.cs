namespace srv.fiscal.io.Connect.AuditorNet.Models
{
    /// <summary>
    /// Record for an invoice pulled from the external accounting system; unlike the other document
    /// records, its date column is DATACADASTRO rather than the emission date.
    /// </summary>
    public class FATNOTAF
    {
        public const string ID_COLUMN = "CONT_NOTA";
        public const string KEY_COLUMN = "CHAVEACESSONFE";
        public const string DATE_COLUMN = "DATACADASTRO";

        /// <summary>
        /// Id do documento fiscal (SLF)
        /// </summary>
        public int CONT_NOTA { get; set; }      
        public int USUARIO { get; set; }    
        /// <summary>
        /// Chave do documento fiscal
        /// </summary>
        public string CHAVEACESSONFE { get; set; }
        public string DATACADASTRO { get; set; }
        public string DATAFATURAMENTO { get; set; }
    }
}
