using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Motorista de despacho. Tabela driver; chave Code.
    /// </summary>
    public class Driver
    {
        [Key]
        public string Code { get; set; }
        public string CPF { get; set; }
        public string Nome { get; set; }
    }
}
