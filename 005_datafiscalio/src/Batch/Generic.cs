using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Objeto genérico guardado por chave (conteúdo serializado). Tabela generic; chave ObjKey.
    /// </summary>
    public class Generic
    {
        [Key]
        public string ObjKey { get; set; }
        public string Content { get; set; }
        public string Synced { get; set; }
    }
}
