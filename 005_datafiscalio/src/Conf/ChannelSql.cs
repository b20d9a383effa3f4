using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A custom SQL of an external system: for ExtSyst and Tipo ("por Empresa", "Emitidos por
    /// Terceiro", "Emitidos pela Empresa"), the SQL text, the column that moves the pointer and the
    /// date format of its values.
    /// </summary>
    public class ChannelSql
    {
        [Key]
        public string ExtSyst { get; set; }
        [Key]
        public string Tipo { get; set; }
        public string SqlStr { get; set; }
        public string Pointer { get; set; }
        public string FormatData { get; set; }
    }
}
