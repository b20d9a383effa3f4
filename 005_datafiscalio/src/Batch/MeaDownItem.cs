using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Faixa de medição de downloads (tipo de documento, origem, valor, certificado, varredura) ligada a uma tabela de preços (MdhId). Tabela meadownitem; chave MdiId.
    /// </summary>
    public class MeaDownItem
    {
        [Key]
        public string MdiId { get; set; }
        public string MdhId { get; set; }
        public string MdiDcType { get; set; }
        public string MdiSource { get; set; }
        public string MdiHasVal { get; set; }
        public string MdiCertA1 { get; set; }
        public string MdiCertA3 { get; set; }
        public string MdiOnScan { get; set; }

        /// <summary>Perfil (instalação) dono do registro.</summary>
        public string Profile { get; set; }

        /// <summary>
        /// Cópia rasa do registro.
        /// </summary>
        public MeaDownItem GetClone()
        {
            return (MeaDownItem)this.MemberwiseClone();
        }
    }
}
