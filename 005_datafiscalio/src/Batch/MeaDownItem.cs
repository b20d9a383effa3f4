using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Faixa de medição de downloads (tipo de documento, origem, valor, certificado) ligada a um preço. Tabela meadownitem; chave MdhId + DcType + Source + HasVal + CerType.
    /// </summary>
    public class MeaDownItem
    {
        [Key]
        public string MdhId { get; set; }
        [Key]
        public string DcType { get; set; }
        [Key]
        public string Source { get; set; }
        [Key]
        public string HasVal { get; set; }
        [Key]
        public string CerType { get; set; }
        public string OnScan { get; set; }
    }
}
