using System.Diagnostics;

namespace srv.fiscal.io
{
    /// <summary>
    /// Filter clsNetworkTracer puts on every listener of the System.Net trace sources while it
    /// runs: the tracer's own listener gets each event at the level the tracer set, any other
    /// listener only what its source let through before (and what its own filter allowed), so
    /// turning the tracer on does not flood listeners that were already there.
    /// </summary>
    public class clsModifiedTraceFilter : TraceFilter
    {
        private readonly TraceFilter _OldFilter;
        private readonly bool _IsTracerListener;
        private readonly SourceLevels _WebLevel;
        private readonly SourceLevels _HttpListenerLevel;
        private readonly SourceLevels _SocketsLevel;
        private readonly SourceLevels _CacheLevel;

        public clsModifiedTraceFilter(TraceListener pListener,
            SourceLevels pWebLevelBefore, SourceLevels pWebLevel,
            SourceLevels pHttpListenerLevelBefore, SourceLevels pHttpListenerLevel,
            SourceLevels pSocketsLevelBefore, SourceLevels pSocketsLevel,
            SourceLevels pCacheLevelBefore, SourceLevels pCacheLevel,
            bool pIsTracerListener)
        {
            // Built before the listener's Filter is replaced, so this is its original filter.
            _OldFilter = pListener.Filter;
            _IsTracerListener = pIsTracerListener;
            _WebLevel = pIsTracerListener ? pWebLevel : pWebLevelBefore;
            _HttpListenerLevel = pIsTracerListener ? pHttpListenerLevel : pHttpListenerLevelBefore;
            _SocketsLevel = pIsTracerListener ? pSocketsLevel : pSocketsLevelBefore;
            _CacheLevel = pIsTracerListener ? pCacheLevel : pCacheLevelBefore;
        }

        public override bool ShouldTrace(TraceEventCache cache, string source, TraceEventType eventType, int id, string formatOrMessage, object[] args, object data1, object[] data)
        {
            SourceLevels varLevel;
            switch (source)
            {
                case "System.Net.HttpListener": varLevel = _HttpListenerLevel; break;
                case "System.Net.Sockets": varLevel = _SocketsLevel; break;
                case "System.Net.Cache": varLevel = _CacheLevel; break;
                default: varLevel = _WebLevel; break;
            }

            // Same test as SourceSwitch.ShouldTrace.
            if (((int)varLevel & (int)eventType) == 0) { return false; }

            if (!_IsTracerListener && _OldFilter != null)
            { return _OldFilter.ShouldTrace(cache, source, eventType, id, formatOrMessage, args, data1, data); }

            return true;
        }
    }
}
