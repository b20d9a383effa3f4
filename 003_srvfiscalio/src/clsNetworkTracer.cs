/*
 * Captures the .NET Framework's internal System.Net tracing into a text file and hands back its
 * text. The constructor prepares a fresh Tracer.txt and a TextWriterTraceListener over it.
 * funcStartTracer reaches the internal System.Net.Logging class by reflection and makes sure it is
 * initialized. It then adds the listener to the web, HttpListener, sockets and cache TraceSources
 * at level All, wraps every listener's filter and turns logging on. funcStopTracer restores the
 * saved levels, listeners, filters and enabled flag, closes the file and reads it into
 * _TracerContent for funcGetContent. Start must come before stop, and content appears only after a
 * stop that succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNetworkTracer
    {
        /// <summary>
        /// Checked by both start and stop, so a repeated start or a stop without a start returns
        /// true and does nothing.
        /// </summary>
        private bool _TracerActive;
        private Stream _TracerFileStream;
        private TraceListener _TraceFileListener;

        /// <summary>
        /// Reflection handle to the static s_LoggingEnabled flag, kept so stop can write
        /// _WasEnabled back.
        /// </summary>
        private FieldInfo _IsEnabledField;
        private bool _WasEnabled;

        private TraceListener[] _TraceListenerList;

        private TraceSource _WebTraceSource;
        private TraceSource _HttpListenerTraceSource;
        private TraceSource _SocketsTraceSource;
        private TraceSource _CacheTraceSource;

        /// <summary>
        /// These levels go to clsModifiedTraceFilter as the new levels. funcSetSourceLevelForAll
        /// sets all four, while the sources themselves are switched to All.
        /// </summary>
        private SourceLevels _WebTraceSourceLevel;
        private SourceLevels _HttpListenerTraceSourceLevel;
        private SourceLevels _SocketsTraceSourceLevel;
        private SourceLevels _CacheTraceSourceLevel;

        /// <summary>
        /// Switch levels read from each TraceSource before start changes them, and restored by
        /// stop.
        /// </summary>
        private SourceLevels _WebTraceSourceLevel_Before;
        private SourceLevels _HttpListenerTraceSourceLevel_Before;
        private SourceLevels _SocketsTraceSourceLevel_Before;
        private SourceLevels _CacheTraceSourceLevel_Before;

        /// <summary>
        /// Original Filter of each listener found on the four sources, keyed by listener, so stop
        /// can put every one back. The key check in start keeps a listener shared by several
        /// sources from having its wrapper saved as its original.
        /// </summary>
        private Dictionary<TraceListener, TraceFilter> _TraceSourceFilters;

        /// <summary>
        /// Only updates the four fields; the TraceSources themselves are not touched here.
        /// </summary>
        private void funcSetSourceLevelForAll(SourceLevels pSourceLevels)
        {
            _WebTraceSourceLevel = pSourceLevels;
            _HttpListenerTraceSourceLevel = pSourceLevels;
            _SocketsTraceSourceLevel = pSourceLevels;
            _CacheTraceSourceLevel = pSourceLevels;
        }

        private string _TracerFileName = string.Empty;
        private string _TracerContent = string.Empty;

        public clsNetworkTracer()
        {
            // Any exception during setup is swallowed, so the object is still created and the
            // stream and listener fields keep whatever was assigned before the failure.
            try
            {
                _TraceSourceFilters = new Dictionary<TraceListener, TraceFilter>();
                // One-element array, so the same listener can be passed to Listeners.AddRange and
                // tested with Contains.
                _TraceListenerList = new TraceListener[1];

                var varFileManager = new clsFileManager();

                // The path is the "Tracer" folder from clsFileManager plus a backslash-joined file
                // name, then passed through funcFixFilePath.
                _TracerFileName = varFileManager.funcGetFolderPath("Tracer");
                _TracerFileName += "\\Tracer.txt";
                _TracerFileName = clsFunction.funcFixFilePath(_TracerFileName);

                if (File.Exists(_TracerFileName))
                    File.Delete(_TracerFileName);

                _TracerFileStream = File.Create(_TracerFileName);
                _TraceFileListener = new TextWriterTraceListener(_TracerFileStream);
                // Trace.AutoFlush is a static, process-wide setting. With it on, listeners flush
                // after each write, so the file holds the trace as it is produced.
                Trace.AutoFlush = true;

                _TraceListenerList[0] = _TraceFileListener;
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Returns an empty string until funcStopTracer succeeds, and from then on the file text
        /// read by that stop.
        /// </summary>
        public string funcGetContent()
        {
            return _TracerContent;
        }

        public bool funcStartTracer()
        {
            try
            {
                if (_TracerActive)
                    return true;

                // Sets the new-level fields to Verbose before they are handed to each
                // clsModifiedTraceFilter below.
                funcSetSourceLevelForAll(SourceLevels.Verbose);

                // System.Net.Logging is internal to the assembly that defines WebRequest, so it
                // and its fields are found by name. If the type or a field is absent, the
                // resulting exception is caught and start returns false.
                Type logginType = typeof(WebRequest).Assembly.GetType("System.Net.Logging");

                FieldInfo isInitializedField = logginType.GetField("s_LoggingInitialized", BindingFlags.Static | BindingFlags.NonPublic);

                // If logging is not yet initialized, a WebRequest for localhost is created
                // (nothing is sent), and a helper thread polls the flag every 100 ms. Join blocks
                // the caller until the flag turns true, with no timeout.
                if (!(bool)isInitializedField.GetValue(null))
                {
                    WebRequest.Create("http://localhost");
                    Thread thread = new Thread(delegate ()
                    {
                        while (!(bool)isInitializedField.GetValue(null))
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    });
                    thread.Start();
                    thread.Join();
                }

                _IsEnabledField = logginType.GetField("s_LoggingEnabled", BindingFlags.Static | BindingFlags.NonPublic);

                FieldInfo WebTraceSourceField = logginType.GetField("s_WebTraceSource", BindingFlags.Static | BindingFlags.NonPublic);
                FieldInfo HttpListenerTraceSourceField = logginType.GetField("s_HttpListenerTraceSource", BindingFlags.Static | BindingFlags.NonPublic);
                FieldInfo SocketsTraceSourceField = logginType.GetField("s_SocketsTraceSource", BindingFlags.Static | BindingFlags.NonPublic);
                FieldInfo CacheTraceSourceField = logginType.GetField("s_CacheTraceSource", BindingFlags.Static | BindingFlags.NonPublic);

                _WebTraceSource = (TraceSource)WebTraceSourceField.GetValue(null);
                _HttpListenerTraceSource = (TraceSource)HttpListenerTraceSourceField.GetValue(null);
                _SocketsTraceSource = (TraceSource)SocketsTraceSourceField.GetValue(null);
                _CacheTraceSource = (TraceSource)CacheTraceSourceField.GetValue(null);

                // The previous enabled state and switch levels are captured before anything is
                // changed, so stop can return the process to them.
                _WasEnabled = (bool)_IsEnabledField.GetValue(null);

                _WebTraceSourceLevel_Before = _WebTraceSource.Switch.Level;
                _HttpListenerTraceSourceLevel_Before = _HttpListenerTraceSource.Switch.Level;
                _SocketsTraceSourceLevel_Before = _SocketsTraceSource.Switch.Level;
                _CacheTraceSourceLevel_Before = _CacheTraceSource.Switch.Level;

                // Adds the file listener and opens the switch fully. Every listener on the source,
                // including ones added by other code, is then wrapped in a clsModifiedTraceFilter
                // after its original filter is saved. The wrapper receives every before and new
                // level plus whether the listener is this tracer's own. The same steps repeat for
                // the other three sources.
                _WebTraceSource.Listeners.AddRange(this._TraceListenerList);
                _WebTraceSource.Switch.Level = SourceLevels.All;
                foreach (TraceListener listener in _WebTraceSource.Listeners)
                {
                    if (!_TraceSourceFilters.ContainsKey(listener))
                    {
                        _TraceSourceFilters.Add(listener, listener.Filter);
                        listener.Filter = new clsModifiedTraceFilter(listener,
                            _WebTraceSourceLevel_Before, _WebTraceSourceLevel,
                            _HttpListenerTraceSourceLevel_Before, _HttpListenerTraceSourceLevel,
                            _SocketsTraceSourceLevel_Before, _SocketsTraceSourceLevel,
                            _CacheTraceSourceLevel_Before, _CacheTraceSourceLevel,
                            _TraceListenerList.Contains(listener));
                    }
                }

                _HttpListenerTraceSource.Listeners.AddRange(this._TraceListenerList);
                _HttpListenerTraceSource.Switch.Level = SourceLevels.All;
                foreach (TraceListener listener in _HttpListenerTraceSource.Listeners)
                {
                    if (!_TraceSourceFilters.ContainsKey(listener))
                    {
                        _TraceSourceFilters.Add(listener, listener.Filter);
                        listener.Filter = new clsModifiedTraceFilter(listener,
                            _WebTraceSourceLevel_Before, _WebTraceSourceLevel,
                            _HttpListenerTraceSourceLevel_Before, _HttpListenerTraceSourceLevel,
                            _SocketsTraceSourceLevel_Before, _SocketsTraceSourceLevel,
                            _CacheTraceSourceLevel_Before, _CacheTraceSourceLevel,
                            _TraceListenerList.Contains(listener));
                    }
                }

                _SocketsTraceSource.Listeners.AddRange(this._TraceListenerList);
                _SocketsTraceSource.Switch.Level = SourceLevels.All;
                foreach (TraceListener listener in _SocketsTraceSource.Listeners)
                {
                    if (!_TraceSourceFilters.ContainsKey(listener))
                    {
                        _TraceSourceFilters.Add(listener, listener.Filter);
                        listener.Filter = new clsModifiedTraceFilter(listener,
                            _WebTraceSourceLevel_Before, _WebTraceSourceLevel,
                            _HttpListenerTraceSourceLevel_Before, _HttpListenerTraceSourceLevel,
                            _SocketsTraceSourceLevel_Before, _SocketsTraceSourceLevel,
                            _CacheTraceSourceLevel_Before, _CacheTraceSourceLevel,
                            _TraceListenerList.Contains(listener));
                    }
                }

                _CacheTraceSource.Listeners.AddRange(this._TraceListenerList);
                _CacheTraceSource.Switch.Level = SourceLevels.All;
                foreach (TraceListener listener in _CacheTraceSource.Listeners)
                {
                    if (!_TraceSourceFilters.ContainsKey(listener))
                    {
                        _TraceSourceFilters.Add(listener, listener.Filter);
                        listener.Filter = new clsModifiedTraceFilter(listener,
                            _WebTraceSourceLevel_Before, _WebTraceSourceLevel,
                            _HttpListenerTraceSourceLevel_Before, _HttpListenerTraceSourceLevel,
                            _SocketsTraceSourceLevel_Before, _SocketsTraceSourceLevel,
                            _CacheTraceSourceLevel_Before, _CacheTraceSourceLevel,
                            _TraceListenerList.Contains(listener));
                    }
                }

                // Logging is switched on only after all listeners and filters are in place.
                _IsEnabledField.SetValue(null, true);

                _TracerActive = true;
                return true;
            }
            catch (Exception)
            {
                // Any failure returns false and leaves _TracerActive false.
                return false;
            }
        }

        public bool funcStopTracer()
        {
            try
            {
                if (!_TracerActive)
                    return true;

                // Levels are restored from the values captured at start.
                _WebTraceSource.Switch.Level = this._WebTraceSourceLevel_Before;
                _HttpListenerTraceSource.Switch.Level = this._HttpListenerTraceSourceLevel_Before;
                _SocketsTraceSource.Switch.Level = this._SocketsTraceSourceLevel_Before;
                _CacheTraceSource.Switch.Level = this._CacheTraceSourceLevel_Before;

                // Only this tracer's own listener is removed. Listeners that were already on the
                // sources stay, and get their original filters back below.
                foreach (TraceListener listener in _TraceListenerList)
                {
                    _WebTraceSource.Listeners.Remove(listener);
                    _HttpListenerTraceSource.Listeners.Remove(listener);
                    _SocketsTraceSource.Listeners.Remove(listener);
                    _CacheTraceSource.Listeners.Remove(listener);
                }

                foreach (KeyValuePair<TraceListener, TraceFilter> traceSourceFilter in _TraceSourceFilters)
                {
                    traceSourceFilter.Key.Filter = traceSourceFilter.Value;
                }

                // Restores the enabled flag to its value before start rather than forcing it off.
                _IsEnabledField.SetValue(null, _WasEnabled);

                // Flushing and closing before the read makes the file complete. Closing the
                // TextWriterTraceListener also closes its writer and the file stream beneath it.
                _TraceFileListener.Flush();
                _TraceFileListener.Close();

                // The whole trace is loaded into memory as one string.
                _TracerContent = File.ReadAllText(_TracerFileName);

                _TracerActive = false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
