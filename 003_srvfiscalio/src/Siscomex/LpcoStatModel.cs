/*
 * Holds three strings, StCode, StDescUser and StDescTecn, each null until set.
 */
namespace srv.fiscal.io.Siscomex
{
    public class LpcoStatModel
    {
        public string StCode { get; set; }
        public string StDescUser { get; set; }
        public string StDescTecn { get; set; }
    }
}
