using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Regra de auditoria e a severidade (AudType E/W) dos seus achados. Tabela auditrole; chave AudRole.
    /// </summary>
    public class AuditRole
    {
        [Key]
        public string AudRole { get; set; }
        public string AudType { get; set; }
        public string AudDesc { get; set; }
    }
}
