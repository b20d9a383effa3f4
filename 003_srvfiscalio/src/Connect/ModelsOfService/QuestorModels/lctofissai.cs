/*
 * Four settable properties and no methods; chavenfesai is null and the ints are 0 until assigned.
 */
using System;

namespace srv.fiscal.io.Connect.ModelsOfService.QuestorModels
{
    public class lctofissai
    {
        public string chavenfesai { get; set; }
        public DateTime datalctofis { get; set; }
        public int codigousuario { get; set; }
        public int codigoestab { get; set; }
    }
}
