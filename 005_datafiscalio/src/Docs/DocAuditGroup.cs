namespace data.fiscal.io
{
    /// <summary>
    /// Total de achados de auditoria de um arquivo fiscal por tipo (StaType E = erro,
    /// W = aviso). Resultado de clsDataDocAudit.funcGetGroupListByDocAsync; não é tabela.
    /// </summary>
    public class DocAuditGroup
    {
        public string StaType { get; set; }
        public string StTotal { get; set; }
    }
}
