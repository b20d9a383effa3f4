/*
 * Event payload carrying a message type and text, the process it belongs to, and a flag marking
 * when processing has finished.
 */
using util.fiscal.io;
using data.fiscal.io;
using System;
using Newtonsoft.Json;
using System.Net.Http;

namespace srv.fiscal.io
{
    public class BackupStatusProcessEventArgs : EventArgs
    {
        public string Type { get; set; }
        public string Message { get; set; }
        public string Process { get; set; }
        public bool Finished { get; set; }
    }
}
