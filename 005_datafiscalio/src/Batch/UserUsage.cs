using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Uso diário do programa por perfil. Tabela userusage; chave Profile + uuDateDay + uuPointer (a sessão, gerada na inclusão).
    /// </summary>
    public class UserUsage
    {
        [Key]
        public string Profile { get; set; }
        [Key]
        public string uuDateDay { get; set; }
        public string uuDtStart { get; set; }
        public string uuDtEndOf { get; set; }
        [Key]
        public string uuPointer { get; set; }
    }
}
