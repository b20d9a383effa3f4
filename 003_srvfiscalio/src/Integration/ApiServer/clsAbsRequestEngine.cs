/*
 * Base for the API request handlers, holding their config, channel, tracer and route prefix.
 * funcGetParameter upper-cases a path and deletes every occurrence of that prefix, so
 * "/doc/pdf/12" with "/DOC/PDF/" gives "12".
 */
using data.fiscal.io;
using System;
using util.fiscal.io;

namespace srv.fiscal.io.Integration.ApiServer
{
    public abstract class clsAbsRequestEngine
    {
        protected Configuration varclsConfig;
        protected Channel varclsChannel;
        protected clsTraceService varclsTracer;

        protected string varHttpRouter = string.Empty;

        protected string funcGetParameter(string pRequest)
        {
            return clsFunction.funcGetValue(pRequest, "").ToUpper().Replace(this.varHttpRouter, "");
        }
    }
}
