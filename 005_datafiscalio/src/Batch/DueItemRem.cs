using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// NF-e de remessa ligada a um item de DU-E. Tabela dueitemrem; chave Filial + Num + Item + RemNFe + RemNFeItem.
    /// </summary>
    public class DueItemRem
    {
        [Key]
        public string Filial { get; set; }
        [Key]
        public string Num { get; set; }
        [Key]
        public string Item { get; set; }
        [Key]
        public string RemNFe { get; set; }
        [Key]
        public string RemNFeItem { get; set; }
        public string RemNFeItemCfop { get; set; }
        public string RemNFeItemQuant { get; set; }
        public string RemNFeItemUnit { get; set; }
    }
}
