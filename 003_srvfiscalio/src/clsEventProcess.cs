/*
 * Declares four event handler signatures; three return nothing and one returns its argument type.
 */
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public delegate void EventDFeKeyHandler(object sender, EventDFeKeyEventArgs e);
    public delegate void EventLongRunnerHandler(object sender, EventLongRunnerEventArgs e);
    /// <summary>
    /// Returns EventSolverEventArgs, so when several handlers are subscribed the caller receives
    /// only the last handler's result.
    /// </summary>
    public delegate EventSolverEventArgs EventSolverHandler(object sender, EventSolverEventArgs e);
    public delegate void EventStatusProcessHandler(object sender, EventStatusProcessEventArgs e);
}
