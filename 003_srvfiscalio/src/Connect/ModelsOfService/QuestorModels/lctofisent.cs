/*
 * Six settable properties with no logic; dataentrada and datalctofis are independent DateTime
 * values, and both read DateTime.MinValue until set.
 */
using System;

namespace srv.fiscal.io.Connect.ModelsOfService.QuestorModels
{
    public class lctofisent
    {
        public string chavenfeent { get; set; }
        public DateTime dataentrada { get; set; }
        public DateTime datalctofis { get; set; }
        public int codigousuario { get; set; }
        public int codigoestab { get; set; }
        public int codigoempresa { get; set; }
    }
}
