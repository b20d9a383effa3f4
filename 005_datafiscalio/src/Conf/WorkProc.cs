using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A service process (key Ident): SrvType "Server" or "Local", the service name Name on the
    /// machine SrvName (internal address SrvAddr), its last status (StatCode/StatDesc) and the dates
    /// of the last stop/pause checks.
    /// </summary>
    public class WorkProc
    {
        [Key]
        public string Ident { get; set; }
        public string Name { get; set; }
        public string SrvType { get; set; }
        public string SrvName { get; set; }
        public string SrvAddr { get; set; }
        public string StatCode { get; set; }
        public string StatDesc { get; set; }
        public string DtCkStop { get; set; }
        public string DtCkPause { get; set; }

        /// <summary>
        /// Shallow copy: a new object with the same values.
        /// </summary>
        public WorkProc GetClone()
        {
            return (WorkProc)this.MemberwiseClone();
        }
    }
}
