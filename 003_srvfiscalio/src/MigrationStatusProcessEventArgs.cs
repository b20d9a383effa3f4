/*
 * Carries one progress report for an event: a message, a clsReturn result, an index, a worker
 * object and a TaskAction.
 */
using data.fiscal.io;
using System;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class MigrationStatusProcessEventArgs: EventArgs
    {
        public string Message { get; set; }
        public clsReturn ReturnFunc { get; set; }
        public int ObjIndex { get; set; }
        public object BackWorker { get; set; }
        public TaskAction ObjTaskAction { get; set; }
    }
}
