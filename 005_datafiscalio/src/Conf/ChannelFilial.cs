using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A branch linked to a channel (channels not marked ForAllCompanies serve only their linked
    /// branches).
    /// </summary>
    public class ChannelFilial
    {
        [Key]
        public string Channel { get; set; }
        [Key]
        public string FilialId { get; set; }
    }
}
