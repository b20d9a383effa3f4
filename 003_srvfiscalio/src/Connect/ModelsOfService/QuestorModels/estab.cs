/*
 * Seven settable properties with no behavior; the ints read 0, the strings null and dataregist
 * DateTime.MinValue until set.
 */
using System;

namespace srv.fiscal.io.Connect.ModelsOfService.QuestorModels
{
    public class estab
    {
        public int codigoempresa { get; set; }
        public int codigoestab { get; set; }
        public string nomeestab { get; set; }
        public string siglaestado { get; set; }
        public int inscrestadual { get; set; }
        public string inscrfederal { get; set; }
        public DateTime dataregist { get; set; }
    }
}
