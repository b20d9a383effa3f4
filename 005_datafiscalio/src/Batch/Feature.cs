using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Funcionalidade licenciável, cópia local da sincronização. Tabela feature; chave FeatId.
    /// </summary>
    public class Feature
    {
        [Key]
        public string FeatId { get; set; }
        public string FeatExtId { get; set; }
        public string SoftId { get; set; }
        public string FeatType { get; set; }
        public string FeatDescFunc { get; set; }
        public string FeatDescTecn { get; set; }
        public string FeatLongText { get; set; }
        public string Profile { get; set; }

        /// <summary>
        /// Cópia rasa do registro.
        /// </summary>
        public Feature GetClone()
        {
            return (Feature)this.MemberwiseClone();
        }
    }
}
