/*
 * Five settable properties with no logic; datconfirmacao and datnota default to DateTime.MinValue
 * when left unassigned.
 */
using System;

namespace srv.fiscal.io.Connect.ModelsOfService.VersaModels
{
    public class notaf
    {
        public string dscnfe_chave { get; set; }
        public DateTime datconfirmacao { get; set; }
        public DateTime datnota { get; set; }
        public int codusuario { get; set; }
        public int codempresa { get; set; }
    }
}
