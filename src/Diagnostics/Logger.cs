/*
 * Provides extension methods that write to one shared TraceSource, each prefixing the message with
 * the calling member's name, which the compiler fills in through CallerMemberName.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace EvteTo.Hub.SfdAgent.Diagnostics
{
    /// <summary>
    /// The agent's trace source; each message stands behind the name of the method that wrote it.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// SourceLevels.All lets every event through the source switch; what is shown still depends
        /// on the attached listeners, such as the console one Program adds.
        /// </summary>
        public static TraceSource TraceSource { get; } = new TraceSource("EvteTo.Hub.SfdAgent", SourceLevels.All);

        public static void Information(this TraceSource traceSource, string message, [CallerMemberName] string caller = "")
        {
            traceSource.TraceEvent(TraceEventType.Information, 0, caller + ": " + message);
        }

        public static void Warning(this TraceSource traceSource, string message, [CallerMemberName] string caller = "")
        {
            traceSource.TraceEvent(TraceEventType.Warning, 0, caller + ": " + message);
        }

        public static void Error(this TraceSource traceSource, string message, [CallerMemberName] string caller = "")
        {
            traceSource.TraceEvent(TraceEventType.Error, 0, caller + ": " + message);
        }

        /// <summary>
        /// The exception is formatted with its ToString, so type, message and stack trace all go
        /// into one event; every event here uses id 0.
        /// </summary>
        public static void Error(this TraceSource traceSource, Exception exception, [CallerMemberName] string caller = "")
        {
            traceSource.TraceEvent(TraceEventType.Error, 0, caller + ": " + exception);
        }
    }
}
