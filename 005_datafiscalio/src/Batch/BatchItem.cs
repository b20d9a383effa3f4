using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Documento de um lote (BatchHead) e o seu estado. Tabela batchitem; chave BtiBatch + BtiDocKey.
    /// </summary>
    public class BatchItem
    {
        [Key]
        public string BtiBatch { get; set; }
        [Key]
        public string BtiDocKey { get; set; }
        public string BtiStatus { get; set; }
        public string BtiMessage { get; set; }
        public string BtiHasVal { get; set; }
        public string BtiReScan { get; set; }
        public string BtiTaskId { get; set; }

        /// <summary>
        /// Item planejado, ainda não processado (BtiStatus PLANNED).
        /// </summary>
        public bool IsPlan()
        {
            return string.Equals(BtiStatus, "PLANNED", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Item em aberto: planejado ou em execução.
        /// </summary>
        public bool IsOpen()
        {
            return IsPlan() || string.Equals(BtiStatus, "RUNNING", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Item terminado (BtiStatus FINISHED, FINERROR ou FINRESTR).
        /// </summary>
        public bool IsFinished()
        {
            return BtiStatus != null && BtiStatus.StartsWith("FIN", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Item com erro: terminado com erro ou restrição, ou erro ao planejar
        /// (FINERROR, FINRESTR, PLANERR).
        /// </summary>
        public bool HasError()
        {
            return string.Equals(BtiStatus, "FINERROR", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(BtiStatus, "FINRESTR", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(BtiStatus, "PLANERR", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
