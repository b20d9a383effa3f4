using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// A queued task (key TaskId). Action and DocType say what runs, DocKey/Channel/Filial what on;
    /// Frequency (minutes between runs, with FreqType), Times (runs left, empty = no limit), NextRun
    /// ("yyyy-MM-dd HH:mm:ss") and NextAction (DELONSUCESS, FINISH, ...) say when and how long; Machine
    /// is the machine allowed to run it (empty or "." = any); Running, HasError, Finished, WaitCert,
    /// SystemAct are flags ("X" = on).
    /// </summary>
    public class TaskAction
    {
        [Key]
        public string TaskId { get; set; }
        public string Action { get; set; }
        public string DocType { get; set; }
        public string DocKey { get; set; }
        public string Channel { get; set; }
        public string Filial { get; set; }
        public string ExtSystId { get; set; }
        public string BatchNum { get; set; }
        public string Machine { get; set; }
        public string Frequency { get; set; }
        public string FreqType { get; set; }
        public string WaitMint { get; set; }
        public string Times { get; set; }
        public string Counter { get; set; }
        public string NextRun { get; set; }
        public string LastRun { get; set; }
        public string NextAction { get; set; }
        public string StartPosit { get; set; }
        public string EndPosit { get; set; }
        public string TaskPoint { get; set; }
        public string TaskPerc { get; set; }
        public string Running { get; set; }
        public string HasError { get; set; }
        public string Finished { get; set; }
        public string WaitCert { get; set; }
        public string SystemAct { get; set; }
        public string Message { get; set; }
        public string CmdStr { get; set; }
        public string DtRecord { get; set; }

        /// <summary>
        /// True when the task is due: not marked finished and NextRun is empty, unreadable or not
        /// after now.
        /// </summary>
        public bool funcIsTimeToRun()
        {
            if (!string.IsNullOrWhiteSpace(Finished)) return false;
            if (string.IsNullOrWhiteSpace(NextRun)) return true;
            DateTime varNextRun;
            if (!DateTime.TryParse(NextRun.Replace('.', '-'), out varNextRun)) return true;
            return varNextRun <= DateTime.Now;
        }

        /// <summary>
        /// Shallow copy: a new object with the same values.
        /// </summary>
        public TaskAction GetClone()
        {
            return (TaskAction)this.MemberwiseClone();
        }
    }
}
