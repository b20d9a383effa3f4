namespace data.fiscal.io
{
    /// <summary>
    /// Lote de documentos: os totais de itens por situação (clsStatus), lidos da tabela
    /// batchitem por clsDataBatchItem.funcGetTotalAsync.
    /// </summary>
    public abstract class AbsBatchDFe
    {
        /// <summary>
        /// Totais dos itens de um lote: todos, pendentes (planejados ou em execução), em
        /// execução, com erro (FINERROR, PLANERR), com restrição (FINRESTR) e terminados.
        /// </summary>
        public class clsStatus
        {
            public long TotGeral { get; set; }
            public long TotPendt { get; set; }
            public long TotRunnr { get; set; }
            public long TotError { get; set; }
            public long TotRestr { get; set; }
            public long TotFinis { get; set; }
        }
    }
}
