/*
 * Handler signature for events that carry a MigrationStatusProcessEventArgs payload.
 */
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public delegate void MigrationStatusProcessHandler(object sender, MigrationStatusProcessEventArgs e);
}
