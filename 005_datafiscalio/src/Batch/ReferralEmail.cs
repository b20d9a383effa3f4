using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// E-mail de indicação enviado. Tabela referralemail; chave Email.
    /// </summary>
    public class ReferralEmail
    {
        [Key]
        public string Email { get; set; }
        public string Name { get; set; }
        public string DtSent { get; set; }
    }
}
