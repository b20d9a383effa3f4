using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Medição de uso de um objeto (plano, realizado, em aberto). Tabela objectmeasure; chave ObmId.
    /// </summary>
    public class ObjectMeasure
    {
        [Key]
        public string ObmId { get; set; }
        public string ObmTyp { get; set; }
        public string ObmKey { get; set; }
        public string ObmDesc { get; set; }
        public string MeaId { get; set; }
        public string MeaDesc { get; set; }
        public string MeaExtId { get; set; }
        public string MeaType { get; set; }
        public string MeaUnit { get; set; }
        public string MeaRata { get; set; }
        public string ObmDate { get; set; }
        public string ObmPlan { get; set; }
        public string ObmReal { get; set; }
        public string ObmOpen { get; set; }
        public string ObmRQtd { get; set; }

        /// <summary>Perfil (instalação) dono do registro.</summary>
        public string Profile { get; set; }

        /// <summary>
        /// Cópia rasa do registro.
        /// </summary>
        public ObjectMeasure GetClone()
        {
            return (ObjectMeasure)this.MemberwiseClone();
        }
    }
}
