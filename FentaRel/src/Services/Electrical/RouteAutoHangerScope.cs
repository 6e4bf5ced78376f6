/*
 * Counts routing sessions per open document. Enter adds one to the count for the document's
 * session token and returns a lease, and disposing the lease takes that one back off. A document
 * stays active until every lease from nested or overlapping Enter calls has been disposed. One
 * lock guards the shared map of counts.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Electrical;

internal static class RouteAutoHangerScope
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> Active = new(StringComparer.Ordinal);
    internal static IDisposable Enter(Document document)
    {
        var token = DocumentSessionIdentity.GetToken(document);
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("Routing requires an identifiable open document.");
        lock (Gate) { Active.TryGetValue(token, out var count); Active[token] = count + 1; }
        return new Lease(token);
    }
    internal static bool IsActive(Document document)
    { var token = DocumentSessionIdentity.GetToken(document); lock (Gate) return token is null ? Active.Count != 0 : Active.ContainsKey(token); }
    private sealed class Lease(string document) : IDisposable
    {
        private string? _document = document;
        /// <summary>
        /// Clearing the field makes any later Dispose do nothing, so each lease gives back its
        /// count only once.
        /// </summary>
        public void Dispose() { lock (Gate) { if (_document is null) return; if (Active[_document] == 1) Active.Remove(_document); else Active[_document]--; _document = null; } }
    }
}
