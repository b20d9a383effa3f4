using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Região de destino. Tabela regiondest; REGION é chave (a migração de tabelas grava "." no
    /// lugar de uma região vazia).
    /// </summary>
    public class RegionDest
    {
        [Key]
        public string REGION { get; set; }
    }
}
