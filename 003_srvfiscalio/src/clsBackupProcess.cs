/*
 * Handler signature for events that carry a BackupStatusProcessEventArgs payload.
 */
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public delegate void BackupStatusProcessHandler(object sender, BackupStatusProcessEventArgs e);
}
