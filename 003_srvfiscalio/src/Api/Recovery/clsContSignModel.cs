/*
 * Holds two string identifiers, CntId and SigId, with no behaviour.
 */
using data.fiscal.io;

namespace srv.fiscal.io.Api.Recovery
{
	public class clsContSignModel
	{
		public string CntId { get; set; }
		public string SigId { get; set; }
	}
}
