/*
 * Plain property classes with no behavior; each string constant equals the name of one of its
 * class's properties, marking which field serves as identifier, access key or date.
 */
using util.fiscal.io;

namespace srv.fiscal.io.Connect.AuditorNet.Models
{
    public class AUDUSUAR
    {
        public int CODIGO { get; set; }
        public string NOME { get; set; }
    }
    public class CFGFILIA
    {
        /// <summary>
        /// Names only EMPRESA, not FILIAL.
        /// </summary>
        public const string ID_COLUMN = "EMPRESA";

        public int EMPRESA { get; set; }
        public int FILIAL { get; set; }
        public int CODPESSOA { get; set; }
    }
    public class CMPNFREC
    {
        public const string ID_COLUMN = "CONT_NOTA";
        public const string KEY_COLUMN = "CHAVEACESSONFE";
        public const string DATE_COLUMN = "DATAENTRADA";
        public int CONT_NOTA { get; set; }
        public int USUARIOCADASTROU { get; set; }
        /// <summary>
        /// Dates are held as strings, so callers must parse them.
        /// </summary>
        public string DATAENTRADA { get; set; }
        public string DATACADASTRO { get; set; }
        public string CHAVEACESSONFE { get; set; }
    }
}
