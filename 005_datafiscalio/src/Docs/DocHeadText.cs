using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Textos complementares do cabeçalho de um documento. Tabela docheadtext; chave Chave.
    /// </summary>
    public class DocHeadText
    {
        [Key]
        public string Chave { get; set; }
        public string infAdFisco { get; set; }
        public string infCpl { get; set; }
        public string XObsCont { get; set; }
    }
}
