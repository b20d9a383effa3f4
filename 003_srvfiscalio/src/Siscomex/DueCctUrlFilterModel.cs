/*
 * Holds three settable string properties, ano, tipo and id, with no logic.
 */
using data.fiscal.io;
using srv.fiscal.io.Properties;
using util.fiscal.io;

namespace srv.fiscal.io.Siscomex
{
    public class DueCctUrlFilterModel
    {
        public string ano { get; set; }
        public string tipo { get; set; }
        public string id { get; set; }
    }
}
