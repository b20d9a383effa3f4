using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Ligação de um parceiro a uma filial. Tabela partnerfilial; chave Filial + Partner.
    /// </summary>
    public class PartnerFilial
    {
        [Key]
        public string Filial { get; set; }
        [Key]
        public string Partner { get; set; }
    }
}
