/*
 * Maps an incoming request to the handler object that will serve it. Each handler gets the shared
 * config, channel and tracer, plus the route prefix it matched, which the handler later strips off
 * to find its parameter. One overload routes on an HTTP method and a path tested with StartsWith.
 * The other scans a single string with Contains, for paths that carry the method as a segment such
 * as "/GET/DOC/". Both return a welcome handler for an empty route and null when nothing matches,
 * leaving the caller to report the failure.
 */
using data.fiscal.io;
using util.fiscal.io;
using System;
using System.Linq;

namespace srv.fiscal.io.Integration.ApiServer
{
    public class clsApiRequestFactory
    {
        /// <summary>
        /// Compares the method and route against upper-case literals with case-sensitive Equals and
        /// StartsWith, so callers must upper-case both first, as clsWebApiServer does; a lower-case
        /// "get" falls through to null.
        /// </summary>
        public intApiRequestData funcGetClass(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, string pHttpMethod, string pHttpRouter)
        {
            string varHttpMethod = util.fiscal.io.clsFunction.funcGetValue(pHttpMethod, "");
            string varHttpRouter = util.fiscal.io.clsFunction.funcGetValue(pHttpRouter, "");

            // Root requests get the welcome handler whatever the method.
            if (string.IsNullOrEmpty(varHttpRouter) || varHttpRouter.Equals("/"))
            {
                return new clsRequestWelcome();
            }

            if (varHttpMethod.Equals("GET"))
            {
                //////////////////////////////////////////////////////////////////////////////////////////////////////
                // GET
                //////////////////////////////////////////////////////////////////////////////////////////////////
                if (varHttpRouter.StartsWith("/DOC/XML/")) { return new clsRequestGetDocFile(pclsConfig, pclsChannel, pclsTracer, "/DOC/XML/"); }
                if (varHttpRouter.StartsWith("/DOC/PDF/")) { return new clsRequestGetDocFile(pclsConfig, pclsChannel, pclsTracer, "/DOC/PDF/"); }
                if (varHttpRouter.StartsWith("/DOC/EDINOTFIS/")) { return new clsRequestGetDocFile(pclsConfig, pclsChannel, pclsTracer, "/DOC/EDINOTFIS/"); }
                if (varHttpRouter.StartsWith("/DOC/EDICONEMB/")) { return new clsRequestGetDocFile(pclsConfig, pclsChannel, pclsTracer, "/DOC/EDICONEMB/"); }

                // The generic "/DOC/" test must stay after the four file routes above.
                // "/DOC/PDF/12" also starts with "/DOC/" and would otherwise be served as a
                // document item.
                if (varHttpRouter.StartsWith("/DOC/")) { return new clsRequestGetDocItem(pclsConfig, pclsChannel, pclsTracer, "/DOC/"); }
                if (varHttpRouter.StartsWith("/EVENT/")) { return new clsRequestGetEvtItem(pclsConfig, pclsChannel, pclsTracer, "/EVENT/"); }
                if (varHttpRouter.StartsWith("/COMPANY/")) { return new clsRequestGetCompany(pclsConfig, pclsChannel, pclsTracer, "/COMPANY/"); }
            }
            else if (varHttpMethod.Equals("POST") || varHttpMethod.Equals("PUT"))
            {
                //////////////////////////////////////////////////////////////////////////////////////////////////////
                // POST
                //////////////////////////////////////////////////////////////////////////////////////////////////////
                if (varHttpRouter.StartsWith("/DOC/TAG")) { return new clsRequestPostDocTag(pclsConfig, pclsChannel, pclsTracer, "/DOC/TAG"); }
                if (varHttpRouter.StartsWith("/XML")) { return new clsRequestPostDocFile(pclsConfig, pclsChannel, pclsTracer, "/XML"); }
                if (varHttpRouter.StartsWith("/EVENT")) { return new clsRequestPostEvtItem(pclsConfig, pclsChannel, pclsTracer, "/EVENT"); }
                if (varHttpRouter.StartsWith("/CERTIFICATE")) { return new clsRequestPostCertItem(pclsConfig, pclsChannel, pclsTracer, "/CERTIFICATE"); }
                if (varHttpRouter.StartsWith("/COMPANY")) { return new clsRequestPostCompany(pclsConfig, pclsChannel, pclsTracer, "/COMPANY"); }

            }
            else if (varHttpMethod.Equals("DEL") || varHttpMethod.Equals("DELETE"))
            {
                //////////////////////////////////////////////////////////////////////////////////////////////////////
                // DEL
                //////////////////////////////////////////////////////////////////////////////////////////////////////
                if (varHttpRouter.StartsWith("/DOC/TAG")) { return new clsRequestPostDocTag(pclsConfig, pclsChannel, pclsTracer, "/DOC/TAG"); }
                if (varHttpRouter.StartsWith("/CERTIFICATE")) { return new clsRequestPostCertItem(pclsConfig, pclsChannel, pclsTracer, "/CERTIFICATE"); }
                if (varHttpRouter.StartsWith("/COMPANY")) { return new clsRequestPostCompany(pclsConfig, pclsChannel, pclsTracer, "/COMPANY"); }
            }

            // Unknown methods, and known methods with unmatched paths, end here.
            return null;
        }

        /// <summary>
        /// Method-less variant that matches with Contains, so the route may appear anywhere in the
        /// string. The prefix passed on includes the "/GET/" or "/POST/" segment, so
        /// funcGetParameter strips it whole. Like the other overload, its comparisons are
        /// case-sensitive.
        /// </summary>
        public intApiRequestData funcGetClass(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, string pRequest)
        {
            if (string.IsNullOrEmpty(pRequest))
            {
                return new clsRequestWelcome();
            }

            //////////////////////////////////////////////////////////////////////////////////////////////////////
            // GET
            //////////////////////////////////////////////////////////////////////////////////////////////////////
            if (pRequest.Contains("/GET/DOC/XML/")) { return new clsRequestGetDocFile(pclsConfig, pclsChannel, pclsTracer, "/GET/DOC/XML/"); }
            if (pRequest.Contains("/GET/DOC/PDF/")) { return new clsRequestGetDocFile(pclsConfig, pclsChannel, pclsTracer, "/GET/DOC/PDF/"); }
            if (pRequest.Contains("/GET/DOC/EDINOTFIS/")) { return new clsRequestGetDocFile(pclsConfig, pclsChannel, pclsTracer, "/GET/DOC/EDINOTFIS/"); }
            if (pRequest.Contains("/GET/DOC/EDICONEMB/")) { return new clsRequestGetDocFile(pclsConfig, pclsChannel, pclsTracer, "/GET/DOC/EDICONEMB/"); }

            // Same ordering rule as above: "/GET/DOC/" must follow the file-type routes it would
            // also match. Unlike the first overload, there is no GET route for companies here.
            if (pRequest.Contains("/GET/DOC/")) { return new clsRequestGetDocItem(pclsConfig, pclsChannel, pclsTracer, "/GET/DOC/"); }
            if (pRequest.Contains("/GET/EVENT/")) { return new clsRequestGetEvtItem(pclsConfig, pclsChannel, pclsTracer, "/GET/EVENT/"); }

            //////////////////////////////////////////////////////////////////////////////////////////////////////
            // POST
            //////////////////////////////////////////////////////////////////////////////////////////////////////
            if (pRequest.Contains("/POST/DOC/TAG")) { return new clsRequestPostDocTag(pclsConfig, pclsChannel, pclsTracer, "/POST/DOC/TAG"); }
            if (pRequest.Contains("/POST/XML")) { return new clsRequestPostDocFile(pclsConfig, pclsChannel, pclsTracer, "/POST/XML"); }
            if (pRequest.Contains("/POST/EVENT")) { return new clsRequestPostEvtItem(pclsConfig, pclsChannel, pclsTracer, "/POST/EVENT"); }
            if (pRequest.Contains("/POST/CERTIFICATE")) { return new clsRequestPostCertItem(pclsConfig, pclsChannel, pclsTracer, "/POST/CERTIFICATE"); }
            if (pRequest.Contains("/POST/COMPANY")) { return new clsRequestPostCompany(pclsConfig, pclsChannel, pclsTracer, "/POST/COMPANY"); }

            return null;
        }
    }
}
