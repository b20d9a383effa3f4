using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Software da licença (cópia local do que a sincronização da licença traz). Tabela software; chave SoftId.
    /// </summary>
    public class Software
    {
        [Key]
        public string SoftId { get; set; }
        public string SoftExtId { get; set; }
        public string SoftDesc { get; set; }
        public string SoftTrial { get; set; }
        public string DataSync { get; set; }
    }
}
