// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI): external events, run by the host when it is idle.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending,
        Denied,
        TimedOut
    }

    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            return new ExternalEvent(handler);
        }

        /// <summary>Queues the handler; the host runs it on its next idle turn.</summary>
        public ExternalEventRequest Raise()
        {
            lock (Raised)
            {
                if (_disposed) return ExternalEventRequest.Denied;
                if (Raised.Contains(this)) return ExternalEventRequest.Pending;
                Raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (Raised) { _disposed = true; Raised.Remove(this); }
        }

        /// <summary>Host side: runs every handler raised so far, on the calling thread. Returns how many ran.</summary>
        internal static int RunPending(UIApplication app)
        {
            List<ExternalEvent> due;
            lock (Raised) { due = new List<ExternalEvent>(Raised); Raised.Clear(); }
            foreach (var ev in due)
            {
                try { ev._handler.Execute(app); }
                catch (Exception ex) { Console.WriteLine("[RevitHost] external event '" + SafeName(ev._handler) + "' threw: " + ex); }
            }
            return due.Count;
        }

        private static string SafeName(IExternalEventHandler handler)
        {
            try { return handler.GetName(); } catch { return handler.GetType().FullName; }
        }
    }
}
