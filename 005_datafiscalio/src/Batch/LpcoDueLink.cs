using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Ligação de um LPCO a um item de DU-E. Tabela lpcoduelink; chave LpcoNum + DueNum + DueItem.
    /// </summary>
    public class LpcoDueLink
    {
        [Key]
        public string LpcoNum { get; set; }
        [Key]
        public string DueNum { get; set; }
        [Key]
        public string DueItem { get; set; }
        public string DtVinculo { get; set; }
        public string DtAverbacao { get; set; }
        public string DtDesembaraco { get; set; }
        public string DtAprCarDesp { get; set; }
        public string DtCarCompExpt { get; set; }
    }
}
