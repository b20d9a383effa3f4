using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// NPS survey step of clsMetricService's sync (data.cliente.cs). No file names a route, a
    /// table or a screen for the survey, so there is nothing to exchange yet: the sync returns an
    /// empty result without error.
    /// </summary>
    public class clsNpsSurveyService
    {
        public Task<clsReturn> funcSyncAsync()
        {
            return Task.FromResult(new clsReturn());
        }
    }
}
