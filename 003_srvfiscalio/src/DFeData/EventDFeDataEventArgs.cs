using System;

namespace srv.fiscal.io.DFeData
{
    /// <summary>
    /// One log line raised by a portal/state DFe service (clsCFeSatService, clsDFeGoService) while
    /// it works: its level and text. Listeners show it as progress.
    /// </summary>
    public class EventDFeDataEventArgs : EventArgs
    {
        public NLog.LogLevel LogType { get; set; }

        public string LogMessage { get; set; }
    }
}
