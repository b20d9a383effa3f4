using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Veículo de despacho. Tabela truck; chave Code.
    /// </summary>
    public class Truck
    {
        [Key]
        public string Code { get; set; }
        public string Placa { get; set; }
        public string Modelo { get; set; }
        public string Transportadora { get; set; }
    }
}
