using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Achado da auditoria de um arquivo fiscal. Tabela docaudit; chave DocId + DocPart + AudRole + DocKey + LinePos.
    /// </summary>
    public class DocAudit
    {
        [Key]
        public string DocId { get; set; }
        [Key]
        public string DocPart { get; set; }
        [Key]
        public string AudRole { get; set; }
        [Key]
        public string DocKey { get; set; }
        public string StaType { get; set; }
        [Key]
        public string LinePos { get; set; }
        public string PosExec { get; set; }
        public string FisValue { get; set; }
        public string DocValue { get; set; }
        public string Emitida { get; set; }
    }
}
