using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Unidade da federação (código IBGE e sigla). Tabela estado; chave Code.
    /// </summary>
    public class Estado
    {
        [Key]
        public string Code { get; set; }
        public string Sigla { get; set; }
        public string Nome { get; set; }
    }
}
