/*
 * Runs at most one background preparation at a time on the thread pool and tracks each one by a
 * random GUID id through a string phase. A new entry starts as Working and ends as Ready, Failed
 * or Cancelled. A Ready result is claimed with BeginCompletion, which moves it to Completing;
 * ReleaseCompletion then returns it to Ready, or Finish seals it as Completed. Every read and
 * write of entry state happens under the single _gate lock, and callers only see field copies
 * through State.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FentaRel.Services.Clash;

internal sealed class BackgroundPreparation<T> where T : class
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Work receives a progress setter and the entry's cancellation token. Start returns the id at
    /// once, and the outcome is later polled through Read.
    /// </summary>
    internal string Start(Func<Action<string>, CancellationToken, T> work)
    {
        Entry entry = new() { Id = Guid.NewGuid().ToString("N") };
        lock (_gate)
        {
            // The running check and the trimming below share one lock, so two concurrent Start
            // calls cannot both pass.
            if (_entries.Values.Any(e => e.Phase == "Working"))
                throw new InvalidOperationException("A geometry preparation is already running. Finish it or cancel it first.");
            // Keeps the three newest existing entries before adding, so at most four remain. For
            // example, with 5 entries the 2 oldest are dropped. None of them can be Working,
            // because the check above has already thrown in that case.
            foreach (Entry old in _entries.Values.OrderBy(e => e.CreatedUtc).Take(Math.Max(0, _entries.Count - 3)).ToArray())
                _entries.Remove(old.Id);
            _entries.Add(entry.Id, entry);
        }
        // The task is not awaited, so every exception has to be caught inside it and turned into
        // entry state.
        _ = Task.Run(() =>
        {
            try
            {
                // The progress callback takes the lock, so Read never sees a string mid-update.
                T result = work(p => { lock (_gate) entry.Progress = p; }, entry.Cancellation.Token);
                entry.Cancellation.Token.ThrowIfCancellationRequested();
                if (result is null) throw new InvalidOperationException("No prepared geometry was returned.");
                lock (_gate)
                {
                    // Checked again under the lock: a Cancel that won the lock first leaves no
                    // Result stored, and the catch marks the entry Cancelled.
                    entry.Cancellation.Token.ThrowIfCancellationRequested();
                    entry.Result = result;
                    entry.Phase = "Ready";
                    entry.Progress = "Ready to add to this Revit project.";
                }
            }
            catch (Exception ex)
            {
                lock (_gate)
                {
                    // Any exception counts as Cancelled once cancellation was requested, even when
                    // the work failed for another reason.
                    entry.Phase = entry.Cancellation.IsCancellationRequested || ex is OperationCanceledException ? "Cancelled" : "Failed";
                    entry.Error = entry.Phase == "Cancelled" ? "Cancelled. The project's earlier geometry is unchanged." : ex.Message;
                }
            }
        });
        return entry.Id;
    }

    internal State Read(string id)
    {
        lock (_gate)
        {
            Entry entry = Find(id);
            return new State { Id = entry.Id, Phase = entry.Phase, Progress = entry.Progress, Error = entry.Error, Result = entry.Result };
        }
    }

    /// <summary>
    /// On a Working entry this only signals the token, and the task sets the phase. On a Ready
    /// entry it sets Cancelled directly, because no task is left to do it.
    /// </summary>
    internal void Cancel(string id)
    {
        lock (_gate)
        {
            Entry entry = Find(id);
            if (entry.Phase == "Completing" || entry.Phase == "Completed")
                throw new InvalidOperationException("This geometry is already being added to its Revit project.");
            entry.Cancellation.Cancel();
            if (entry.Phase == "Ready") { entry.Phase = "Cancelled"; entry.Error = "Cancelled. The project's earlier geometry is unchanged."; }
        }
    }

    /// <summary>
    /// Only a snapshot check: it does not claim the result, so a later BeginCompletion can still
    /// fail.
    /// </summary>
    internal T Ready(string id)
    {
        State state = Read(id);
        if (state.Phase != "Ready" || state.Result is null) throw new InvalidOperationException(state.Error ?? "The selected geometry is not ready yet.");
        return state.Result;
    }

    /// <summary>
    /// Claims the result under the lock, so only one caller can move a given entry from Ready to
    /// Completing.
    /// </summary>
    internal T BeginCompletion(string id)
    {
        lock (_gate)
        {
            Entry entry = Find(id);
            if (entry.Phase != "Ready" || entry.Result is null || entry.Cancellation.IsCancellationRequested)
                throw new InvalidOperationException(entry.Error ?? "The selected geometry is not ready to add.");
            entry.Phase = "Completing";
            return entry.Result;
        }
    }

    /// <summary>
    /// Undoes a claim, for example when adding the result fails. It does nothing in any other
    /// phase.
    /// </summary>
    internal void ReleaseCompletion(string id)
    {
        lock (_gate)
        {
            Entry entry = Find(id);
            if (entry.Phase == "Completing") entry.Phase = "Ready";
        }
    }

    internal void Finish(string id)
    {
        lock (_gate)
        {
            Entry entry = Find(id);
            if (entry.Phase != "Completing") throw new InvalidOperationException("This preparation was not claimed for registration.");
            entry.Phase = "Completed";
        }
    }

    /// <summary>
    /// Throws for a null, empty or unknown id, including ids removed by Start's trimming. Every
    /// caller holds _gate before calling it.
    /// </summary>
    private Entry Find(string id)
    {
        if (string.IsNullOrEmpty(id) || !_entries.TryGetValue(id, out Entry? entry))
            throw new InvalidOperationException("This preparation is no longer available. Prepare the selection again.");
        return entry;
    }

    /// <summary>
    /// Result refers to the same T instance the entry holds, because T is a reference type.
    /// </summary>
    internal sealed class State
    {
        public string Id = "", Phase = "", Progress = "";
        public string? Error;
        public T? Result;
    }

    private sealed class Entry
    {
        public string Id = "";
        public string Phase = "Working";
        public string Progress = "Preparing…";
        public string? Error;
        public T? Result;
        /// <summary>
        /// Each entry owns its own token source, so cancelling one preparation never touches the
        /// others.
        /// </summary>
        public readonly CancellationTokenSource Cancellation = new();
        public DateTime CreatedUtc = DateTime.UtcNow;
    }
}
