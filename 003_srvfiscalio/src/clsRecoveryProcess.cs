/*
 * Handler signature for events that carry a RoboCopyStatusProcessEventArgs payload.
 */
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public delegate void RoboCopyStatusProcessHandler(object sender, RoboCopyStatusProcessEventArgs e);
}
