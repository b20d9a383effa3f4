using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A permission of a group (key ahaGroup, ahaObject, ahaAction): ahaObjList lists the objects
    /// allowed, each ended by "#" ("*" = all).
    /// </summary>
    public class AuthAccess
    {
        [Key]
        public string ahaGroup { get; set; }
        [Key]
        public string ahaObject { get; set; }
        [Key]
        public string ahaAction { get; set; }
        public string ahaObjList { get; set; }
    }
}
