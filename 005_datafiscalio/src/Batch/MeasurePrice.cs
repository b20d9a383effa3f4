using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Faixa de preço de uma medição: preço por unidade até a quantidade MepMaxPlan. Tabela measureprice; chave MepId.
    /// </summary>
    public class MeasurePrice
    {
        [Key]
        public string MepId { get; set; }
        public string MeaId { get; set; }
        public string MdhId { get; set; }
        public string MepMaxPlan { get; set; }
        public string MepPriceByUnit { get; set; }

        /// <summary>Perfil (instalação) dono do registro.</summary>
        public string Profile { get; set; }

        /// <summary>
        /// Cópia rasa do registro.
        /// </summary>
        public MeasurePrice GetClone()
        {
            return (MeasurePrice)this.MemberwiseClone();
        }
    }
}
