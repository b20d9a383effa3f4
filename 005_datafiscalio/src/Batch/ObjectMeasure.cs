using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Medição de uso de um objeto. Tabela objectmeasure; chave MeaId + ObmDate.
    /// </summary>
    public class ObjectMeasure
    {
        [Key]
        public string MeaId { get; set; }
        public string MeaType { get; set; }
        public string MeaUnit { get; set; }
        public string MeaRata { get; set; }
        public string ObmTyp { get; set; }
        [Key]
        public string ObmDate { get; set; }
        public string ObmPlan { get; set; }
        public string ObmReal { get; set; }
        public string ObmOpen { get; set; }
        public string ObmRQtd { get; set; }
    }
}
