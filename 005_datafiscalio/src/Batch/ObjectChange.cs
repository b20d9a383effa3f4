using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Alteração de objeto registrada para a sincronização. Tabela objectchange; chave ObcId.
    /// </summary>
    public class ObjectChange
    {
        [Key]
        public string ObcId { get; set; }
        public string ObcType { get; set; }
        public string ObcKey { get; set; }
        public string ObcDate { get; set; }
    }
}
