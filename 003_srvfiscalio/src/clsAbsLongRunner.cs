using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Base of the services that run one action over a list of documents (reload, print),
    /// reporting the progress through EventLongRunner.
    /// </summary>
    public abstract class clsAbsLongRunner
    {
        protected clsDataEvent varclsDataEvent = new clsDataEvent();

        public event EventLongRunnerHandler EventLongRunner;

        /// <summary>
        /// Runs funcRunItemAsync for each document, gathering the results; a cancel by the user
        /// ends the run.
        /// </summary>
        protected async Task<clsReturn> funcExecuteAsync(List<Document> pDocList, Boolean pEvt, string pMessageItem, IEnumerable<Channel> pChannelList = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync(string.Empty, true);

            int varCount = 0;

            foreach (Document varDoc in pDocList)
            {
                varCount++;

                OnEventLongRunner(string.Format(pMessageItem, pDocList.Count, varCount * 100 / pDocList.Count), varclsReturnFunc);

                var varclsReturn = await funcRunItemAsync(varclsConfig, varDoc, pEvt, pChannelList);

                varclsReturnFunc.AddRange(varclsReturn);

                if (varclsReturn.UserCancel)
                {
                    varclsReturnFunc.UserCancel = true;
                    break;
                }
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the action on one document.
        /// </summary>
        protected abstract Task<clsReturn> funcRunItemAsync(Configuration pclsConfig, Document pclsDoc, Boolean pEvt, IEnumerable<Channel> pChannelList = null);

        protected virtual void OnEventLongRunner(string pMessage, clsReturn pclsReturn)
        {
            EventLongRunnerHandler handler = EventLongRunner;
            if (handler != null)
            {
                handler(this, new EventLongRunnerEventArgs { Message = pMessage, ObjReturn = pclsReturn });
            }
        }
    }

    /// <summary>
    /// Progress of a long run: the message shown and the result so far.
    /// </summary>
    public class EventLongRunnerEventArgs : EventArgs
    {
        public string Message { get; set; }

        public clsReturn ObjReturn { get; set; }
    }

    /// <summary>
    /// Argument of EventSolverHandler; the handler returns it with its result.
    /// </summary>
    public class EventSolverEventArgs : EventArgs
    {
    }
}
