using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A branch the installation has open, as the server's installation list says
    /// (installFilialService).
    /// </summary>
    public class FilialOpen
    {
        [Key]
        public string Filial { get; set; }
    }
}
