/*
 * Declares clsSchedulerService with only an empty public constructor and no state.
 */
using System.ServiceProcess;

using NLog;


using util.fiscal.io;
using data.fiscal.io;


namespace srv.fiscal.io.Scheduler
{
    public class clsSchedulerService 
    {
        public clsSchedulerService()
        {
        }
    }
}
