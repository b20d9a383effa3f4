using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Aviso já dado sobre um certificado. Tabela certalert; chave CrtSerial + AlertType.
    /// </summary>
    public class CertAlert
    {
        [Key]
        public string CrtSerial { get; set; }
        [Key]
        public string AlertType { get; set; }
        public string AlertDate { get; set; }
    }
}
