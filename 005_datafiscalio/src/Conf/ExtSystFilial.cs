using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A branch linked to an external system (used when the system is not ForAllCompanies).
    /// </summary>
    public class ExtSystFilial
    {
        [Key]
        public string ExtSyst { get; set; }
        [Key]
        public string Filial { get; set; }
    }
}
