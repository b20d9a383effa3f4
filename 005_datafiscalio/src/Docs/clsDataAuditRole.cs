namespace data.fiscal.io
{
    /// <summary>
    /// Regras de auditoria (tabela auditrole; chave AudRole).
    /// </summary>
    public class clsDataAuditRole : clsAbsEngineer
    {
        public clsDataAuditRole() : base() { }
        public clsDataAuditRole(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>A regra com o código, ou null (leitura síncrona, como a chamam as regras da auditoria).</summary>
        public AuditRole funcGetItemByKey(string pAudRole)
        {
            return funcGetItemAsync<AuditRole>("audrole = @AudRole", new { AudRole = pAudRole ?? "" }).GetAwaiter().GetResult();
        }
    }
}
