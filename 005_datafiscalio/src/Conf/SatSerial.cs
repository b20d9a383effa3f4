using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A CF-e SAT device of a branch (key Filial, Serial) with maker data and the dates of its last
    /// scan, status and reconciliation.
    /// </summary>
    public class SatSerial
    {
        [Key]
        public string Filial { get; set; }
        [Key]
        public string Serial { get; set; }
        public string ManName { get; set; }
        public string ManBrand { get; set; }
        public string ManModel { get; set; }
        public string SoftVers { get; set; }
        public string Selected { get; set; }
        public string LastScan { get; set; }
        public string LastStat { get; set; }
        public string LastConc { get; set; }
    }
}
