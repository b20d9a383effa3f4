using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Evento de um banner (abertura, fechamento, ação) a enviar ao servidor. Tabela mktbannerevent; chave mbeId.
    /// </summary>
    public class MktBannerEvent
    {
        [Key]
        public string mbeId { get; set; }
        public string mbeBannerId { get; set; }
        public string mbeEventType { get; set; }
        public string mbeDateTime { get; set; }
        public string mbeSent { get; set; }
    }
}
