/*
 * Six settable properties with no logic; its three DateTime members are separate values that each
 * default to DateTime.MinValue.
 */
using System;

namespace srv.fiscal.io.Connect.ModelsOfService.VersaModels
{
    public class compras
    {
        public string dscnfe_chave { get; set; }
        public DateTime datconfirmacao { get; set; }
        public DateTime datpedido { get; set; }
        public int codusuario { get; set; }
        public int codempresacli { get; set; }
        public DateTime datdocumento { get; set; }
    }
}
