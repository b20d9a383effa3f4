/*
 * Carries two string identifiers, InstId and CntId, as a plain settable model with no behavior of
 * its own.
 */
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
  public class SrvDataSyncUserModel
  {
    public string InstId { get; set; }
    public string CntId { get; set; }
  }
}
