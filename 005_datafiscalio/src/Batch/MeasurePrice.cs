using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Preço por unidade de uma medição. Tabela measureprice; chave MdhId.
    /// </summary>
    public class MeasurePrice
    {
        [Key]
        public string MdhId { get; set; }
        public string MepPriceByUnit { get; set; }
    }
}
