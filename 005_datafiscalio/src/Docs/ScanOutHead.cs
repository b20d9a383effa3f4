using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Documento emitido pela filial e visto na varredura de saída. Tabela scanouthead; chave Filial + Chave.
    /// </summary>
    public class ScanOutHead
    {
        [Key]
        public string Filial { get; set; }
        [Key]
        public string Chave { get; set; }
        public string Model { get; set; }
        public string DocState { get; set; }
        public string Synced { get; set; }
    }
}
