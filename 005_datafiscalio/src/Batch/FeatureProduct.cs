using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Funcionalidade incluída num produto, cópia local da sincronização. Tabela featureproduct; chave SoftId + FeatId + ProdId.
    /// </summary>
    public class FeatureProduct
    {
        [Key]
        public string SoftId { get; set; }
        [Key]
        public string FeatId { get; set; }
        [Key]
        public string ProdId { get; set; }

        /// <summary>
        /// Cópia rasa do registro.
        /// </summary>
        public FeatureProduct GetClone()
        {
            return (FeatureProduct)this.MemberwiseClone();
        }
    }
}
