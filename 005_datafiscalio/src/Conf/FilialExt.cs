using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// An identifier of a branch in an external system (ERP): for branch Filial and ExtSyst, the object
    /// ObjType/ObjKey (e.g. "IE" and the state registration) and the ERP's own code ExtIdent.
    /// </summary>
    public class FilialExt
    {
        [Key]
        public string Filial { get; set; }
        [Key]
        public string ExtSyst { get; set; }
        [Key]
        public string ObjType { get; set; }
        [Key]
        public string ObjKey { get; set; }
        public string ObjDesc { get; set; }
        public string ExtIdent { get; set; }
    }
}
