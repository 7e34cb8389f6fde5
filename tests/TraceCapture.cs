/*
 * Adds a listener writing into a StringWriter to the global Trace.Listeners on construction and
 * removes it on Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Backend.Tests
{
    /// <summary>
    /// Collects what is written to System.Diagnostics.Trace while it lives.
    /// </summary>
    internal sealed class TraceCapture : IDisposable
    {
        private readonly StringWriter _Writer = new StringWriter();
        private readonly TextWriterTraceListener _Listener;

        public TraceCapture()
        {
            _Listener = new TextWriterTraceListener(_Writer);
            Trace.Listeners.Add(_Listener);
        }

        public string Text
        {
            get
            {
                // Flushing first moves anything the listener still buffers into the writer before
                // it is read.
                _Listener.Flush();
                return _Writer.ToString();
            }
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(_Listener);
        }
    }
}
