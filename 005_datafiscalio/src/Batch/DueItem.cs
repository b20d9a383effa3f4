using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Item de uma DU-E com a NF-e de exportação. Tabela dueitem; chave Filial + Num + Item.
    /// </summary>
    public class DueItem
    {
        [Key]
        public string Filial { get; set; }
        [Key]
        public string Num { get; set; }
        [Key]
        public string Item { get; set; }
        public string ExpNFe { get; set; }
        public string ExpNFeItem { get; set; }
        public string ExpNFeItemCfop { get; set; }
        public string ExpNFeItemQuant { get; set; }
        public string ExpNFeItemUnit { get; set; }
    }
}
