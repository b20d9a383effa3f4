/*
 * Holds one LPCO header as string properties keyed on LpcoNum alone. Status and validity dates are
 * text, so any validity check against DtIniVig and DtFimVig must parse them first.
 */
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Licença, permissão, certificado ou outro documento (LPCO) do Siscomex. Tabela lpcoheader; chave LpcoNum.
    /// </summary>
    public class LpcoHeader
    {
        /// <summary>
        /// LpcoDueLink rows point to this header through the same LpcoNum value.
        /// </summary>
        [Key]
        public string LpcoNum { get; set; }
        public string Chave { get; set; }
        public string Orgao { get; set; }
        public string ModelCode { get; set; }
        public string ModelDesc { get; set; }
        public string ImpExpt { get; set; }
        public string BaseLegal { get; set; }
        public string MultiOper { get; set; }
        public string StCode { get; set; }
        public string StDesc { get; set; }
        public string DtStAtual { get; set; }
        public string DtRegistro { get; set; }
        public string DtIniVig { get; set; }
        public string DtFimVig { get; set; }
        public string DtIniModel { get; set; }
        public string PendProrg { get; set; }
        public string PendRetif { get; set; }
    }
}
