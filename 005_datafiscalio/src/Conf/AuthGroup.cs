using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A user's membership of a permission group (key grpId, grpEmail).
    /// </summary>
    public class AuthGroup
    {
        [Key]
        public string grpId { get; set; }
        [Key]
        public string grpEmail { get; set; }
        public string grpName { get; set; }
    }
}
