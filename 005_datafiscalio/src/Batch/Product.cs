using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Produto (plano) da licença, cópia local da sincronização. Tabela product; chave ProdId.
    /// </summary>
    public class Product
    {
        [Key]
        public string ProdId { get; set; }
        public string ProdExtId { get; set; }
        public string SoftId { get; set; }
        public string ProdDesc { get; set; }
        public string ProdType { get; set; }
        public string Profile { get; set; }
        public string ProdHtmlHeader { get; set; }

        /// <summary>
        /// Cópia rasa do registro.
        /// </summary>
        public Product GetClone()
        {
            return (Product)this.MemberwiseClone();
        }
    }
}
