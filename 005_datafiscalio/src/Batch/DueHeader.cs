/*
 * Holds one export declaration header as string properties, keyed on the pair Filial and Num, and
 * GetClone copies it. Every value, including Valor and the dates, is a string, so nothing here
 * checks a format or a range, and callers must convert. Because all members are strings, which are
 * immutable, setting a property on a clone replaces only the clone's reference and leaves the
 * source row unchanged.
 */
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Declaração Única de Exportação (DU-E) de uma filial. Tabela dueheader; chave Filial + Num.
    /// </summary>
    public class DueHeader
    {
        /// <summary>
        /// Filial and Num both carry [Key], so only the pair identifies a row, and the same Num
        /// under another Filial is a separate record.
        /// </summary>
        [Key]
        public string Filial { get; set; }
        /// <summary>
        /// The item tables DueItem and DueItemRem repeat this Filial and Num pair as the first two
        /// parts of their own keys.
        /// </summary>
        [Key]
        public string Num { get; set; }
        public string Chave { get; set; }
        public string TipoDoc { get; set; }
        public string Status { get; set; }
        public string StatusAdm { get; set; }
        public string StatusCarga { get; set; }
        public string CdStat { get; set; }
        public string Canal { get; set; }
        public string Bloqueio { get; set; }
        public string Forma { get; set; }
        public string TipoFrete { get; set; }
        public string TipoDocTrans { get; set; }
        public string ViaTransCode { get; set; }
        /// <summary>
        /// The dates are held as text, so ordering or comparing two declarations by date depends on
        /// the string format the writer used.
        /// </summary>
        public string DataDue { get; set; }
        public string DataAverb { get; set; }
        public string ConEmbNum { get; set; }
        public string ConEmbData { get; set; }
        public string ConEmbTipo { get; set; }
        public string DeclaraId { get; set; }
        public string DeclaraName { get; set; }
        public string ExportaId { get; set; }
        public string ExportaName { get; set; }
        public string ImportaName { get; set; }
        public string PaisDest { get; set; }
        public string PaisDestName { get; set; }
        public string NatOper { get; set; }
        /// <summary>
        /// Stored as text, so any sum or comparison must parse it first, taking the number format
        /// into account.
        /// </summary>
        public string Valor { get; set; }
        public string RucNum { get; set; }
        public string DossieNum { get; set; }
        public string HasDossie { get; set; }
        public string LpcoStat { get; set; }
        public string LocDespCode { get; set; }
        public string LocDespDesc { get; set; }
        public string LocEmbarCode { get; set; }
        public string LocEmbarDesc { get; set; }
        public string RecAduanDespCode { get; set; }
        public string RecAduanDespDesc { get; set; }
        public string RecAduanDespZona { get; set; }
        public string RecAduanDespDepId { get; set; }
        public string RecAduanDespDepName { get; set; }
        public string RecAduanEmbarCode { get; set; }
        public string RecAduanEmbarDesc { get; set; }
        public string RecAduanEmbarZona { get; set; }
        public string RecAduanEmbarDepId { get; set; }
        public string RecAduanEmbarDepName { get; set; }
        public string DocNotes { get; set; }
        public string GuidJsonBin { get; set; }
        public string DtLastSync { get; set; }

        /// <summary>
        /// Cópia rasa do registro.
        /// </summary>
        public DueHeader GetClone()
        {
            // MemberwiseClone copies each field reference as it stands, and gives back a new
            // object of the same runtime type.
            return (DueHeader)this.MemberwiseClone();
        }
    }
}
