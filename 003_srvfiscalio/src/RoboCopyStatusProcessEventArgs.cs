using System;

namespace srv.fiscal.io
{
    /// <summary>
    /// Carries the progress of a RoboCopy run to RoboCopyStatusProcessHandler subscribers.
    /// </summary>
    public class RoboCopyStatusProcessEventArgs : EventArgs
    {
    }
}
