using data.zalsaria;
using srv.zalsaria.Properties;
using util.zalsaria;

namespace srv.zalsaria.Siscomex
{
    /// <summary>
    /// Query filter of year, type and id for DU-E and CCT lookups.
    /// </summary>
    public class DueCctUrlFilterModel
    {
        public string ano { get; set; }
        public string tipo { get; set; }
        public string id { get; set; }
    }
}
