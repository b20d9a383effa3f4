/*
 * Holds one period-scan row as string properties keyed on BtsId alone. The percentages, totals and
 * dates are text as well, so any parsing, arithmetic or ordering is left to the code that reads or
 * writes the row.
 */
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Varredura de documentos por período pedida à API. Tabela batchscan; chave BtsId.
    /// </summary>
    public class BatchScan
    {
        /// <summary>
        /// BtsId is the single [Key], so each scan row is found by this one value.
        /// </summary>
        [Key]
        public string BtsId { get; set; }
        public string BtsComIdnt { get; set; }
        public string BtsComDesc { get; set; }
        public string BtsDocType { get; set; }
        public string BtsUfCode { get; set; }
        public string BtsRootKey { get; set; }
        public string BtsBeginDate { get; set; }
        public string BtsEndDate { get; set; }
        public string BtsStCode { get; set; }
        public string BtsStDesc { get; set; }
        public string BtsStDate { get; set; }
        public string BtsStTime { get; set; }
        /// <summary>
        /// This is a string like the totals below it, so a reader must parse it before comparing it
        /// or showing progress.
        /// </summary>
        public string BtsDownPerc { get; set; }
        public string BtsTotAmount { get; set; }
        public string BtsTotDocsDFe { get; set; }
        public string BtsTotDocsXml { get; set; }
        public string BtsTotEvents { get; set; }
    }
}
