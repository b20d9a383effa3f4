using System;

namespace srv.fiscal.io
{
    /// <summary>
    /// Data of RoboCopyStatusProcessHandler (copy progress during recovery). Nothing raises or
    /// reads it yet, so it carries no fields beyond EventArgs.
    /// </summary>
    public class RoboCopyStatusProcessEventArgs : EventArgs
    {
    }
}
