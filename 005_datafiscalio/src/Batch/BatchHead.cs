using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Lote de processamento (download, reprocessamento...) com seus itens. Tabela batchhead; chave BthId.
    /// </summary>
    public class BatchHead
    {
        [Key]
        public string BthId { get; set; }
        public string BthGuid { get; set; }
        public string BthFilial { get; set; }
        public string BthDate { get; set; }
        public string BthAction { get; set; }
        public string BthDescrt { get; set; }
        public string BthContact { get; set; }
        public string BthSystem { get; set; }
        public string BthInstall { get; set; }
        public string BthTasker { get; set; }
        public string BthStatus { get; set; }
        public string BthItems { get; set; }
        public string BthPendt { get; set; }
        public string BthPerc { get; set; }
        public string BthTotEr { get; set; }
        public string BthLstNsu { get; set; }
        public string BtdQueSrv { get; set; }
        public string BtdQueUsr { get; set; }
        public string ApiServer { get; set; }

        /// <summary>
        /// O lote terminou (BthStatus FINISHED, FINERROR ou FINRESTR).
        /// </summary>
        public bool IsFinished()
        {
            return BthStatus != null && BthStatus.StartsWith("FIN", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// O lote só consulta a situação (eventos) dos documentos, sem baixar o XML:
        /// ações CONSULTA-PROTOCOLO e CONSULTA-STATUS-COMPLETA.
        /// </summary>
        public bool IsOnlyEvt()
        {
            return string.Equals(BthAction, "CONSULTA-PROTOCOLO", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(BthAction, "CONSULTA-STATUS-COMPLETA", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
