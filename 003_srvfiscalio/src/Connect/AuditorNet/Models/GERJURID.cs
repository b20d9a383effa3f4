/*
 * Maps a record keyed by CODIGO, named through ID_COLUMN, with FANTASIA and CGC text.
 */
namespace srv.fiscal.io.Connect.AuditorNet.Models
{
    public class GERJURID
    {
        public const string ID_COLUMN = "CODIGO";

        public int CODIGO { get; set; }
        public string FANTASIA { get; set; }
        public string CGC { get; set; }
    }
}
