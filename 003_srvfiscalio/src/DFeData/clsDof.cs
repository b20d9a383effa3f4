/*
 * Declares the handler signature for events that carry an EventDFeDataEventArgs payload.
 */
using data.fiscal.io;

namespace srv.fiscal.io.DFeData
{
    public delegate void EventDFeDataHandler(object sender, EventDFeDataEventArgs e);
}
