/*
 * Holds one event row as string properties matched to columns by name, with case ignored. Its
 * three [Key] properties identify the row together, and DFeInScopeModel carries a list of these
 * rows for its document.
 */
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Evento de um documento fiscal (cancelamento, carta de correção, manifestação, vistoria...). Tabela event; chave Chave + tpEvento + nSeqEvento; datas "yyyy.MM.dd".
    /// </summary>
    public class Event
    {
        [Key]
        public string Chave { get; set; }
        [Key]
        public string tpEvento { get; set; }
        /// <summary>
        /// Because nSeqEvento is part of the key, one Chave may carry the same tpEvento several
        /// times, as long as each occurrence has a different nSeqEvento.
        /// </summary>
        [Key]
        public string nSeqEvento { get; set; }
        public string xEvento { get; set; }
        /// <summary>
        /// DtEmi and HrEmi split date from time, so ordering events by exact instant needs both
        /// columns.
        /// </summary>
        public string DtEmi { get; set; }
        public string HrEmi { get; set; }
        public string DtAut { get; set; }
        public string HrAut { get; set; }
        public string Protc { get; set; }
        public string ProtRef { get; set; }
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public string xJust { get; set; }
        public string xObs { get; set; }
        public string Cnpj { get; set; }
        public string cOrgao { get; set; }
        public string tpAmb { get; set; }
        public string Version { get; set; }
        public string NSUGov { get; set; }
        public string DFeSource { get; set; }
        public string DFeDtLoad { get; set; }
        public string DFeHrLoad { get; set; }
        public string DFeDtStat { get; set; }
        public string DFeHrStat { get; set; }
        public string XmlSource { get; set; }
        public string XmlDtLoad { get; set; }
        public string XmlHrLoad { get; set; }
        public string Email { get; set; }
        public string Machine { get; set; }
        public string Agent { get; set; }
        public string PINe { get; set; }
        public string dtVistoria { get; set; }
        public string hrVistoria { get; set; }
        public string locVistoria { get; set; }
        public string postoVistoria { get; set; }

        /// <summary>
        /// Cópia rasa do registro.
        /// </summary>
        public Event GetClone()
        {
            // Every field is a string, so this shallow copy is fully independent: changing a
            // property of the clone never alters the original.
            return (Event)this.MemberwiseClone();
        }
    }
}
