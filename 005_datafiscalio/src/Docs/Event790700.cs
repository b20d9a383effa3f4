using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Item do evento de averbação de exportação (790700). Tabela event790700; chave Chave + tpEvento + nSeqEvento + nItem.
    /// </summary>
    public class Event790700
    {
        [Key]
        public string Chave { get; set; }
        [Key]
        public string tpEvento { get; set; }
        [Key]
        public string nSeqEvento { get; set; }
        [Key]
        public string nItem { get; set; }
        public string nDue { get; set; }
        public string nItemDue { get; set; }
        public string qItem { get; set; }
        public string dtEmbarque { get; set; }
        public string hrEmbarque { get; set; }
        public string dtAverbacao { get; set; }
        public string hrAverbacao { get; set; }
        public string motAlteracao { get; set; }
    }
}
