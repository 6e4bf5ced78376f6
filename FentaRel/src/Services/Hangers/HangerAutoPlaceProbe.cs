/*
 * Answers, per Revit document, whether hanger auto-placement is enabled and whether any rule uses
 * a solid catalog, caching the answer until its inputs change. The cache key is Version, the
 * settings string stored in the document, and the path, existence, write time and size of the
 * sidecar and default settings files. A matching entry is returned without loading settings; on a
 * miss the sidecar is read, settings loaded and the entry stored. Any failure yields (true, true).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services.Hangers
{
    internal static class HangerAutoPlaceProbe
    {
        private sealed class Entry
        {
            internal string Es;
            internal string SidecarPath, GlobalPath;
            internal bool SidecarExists, GlobalExists;
            internal long SidecarTicks, SidecarLength;
            internal long GlobalTicks, GlobalLength;
            internal int Version;
            internal bool AutoPlace;
            internal bool AnySolidCatalog;

            /// <summary>
            /// Compares only the key fields, not the cached answers; a null other never matches.
            /// </summary>
            internal bool SameInputs(Entry other)
            {
                return other != null
                    && Version == other.Version
                    && string.Equals(Es, other.Es, StringComparison.Ordinal)
                    && string.Equals(SidecarPath, other.SidecarPath, StringComparison.Ordinal)
                    && SidecarExists == other.SidecarExists
                    && SidecarTicks == other.SidecarTicks
                    && SidecarLength == other.SidecarLength
                    && string.Equals(GlobalPath, other.GlobalPath, StringComparison.Ordinal)
                    && GlobalExists == other.GlobalExists
                    && GlobalTicks == other.GlobalTicks
                    && GlobalLength == other.GlobalLength;
            }
        }

        /// <summary>
        /// Gate guards Cache; settings load outside the lock, so concurrent misses both load and
        /// the later write wins.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<Document, Entry> Cache = new Dictionary<Document, Entry>();

        /// <summary>
        /// Bump raises it, so every cached Entry stops matching in SameInputs.
        /// </summary>
        internal static int Version;
        internal static void Bump() => Interlocked.Increment(ref Version);

        /// <summary>
        /// A missing path or file gives exists false, ticks 0 and length -1.
        /// </summary>
        private static void Stat(string path, out bool exists, out long ticks, out long length)
        {
            exists = false;
            ticks = 0;
            length = -1;
            if (string.IsNullOrEmpty(path)) return;
            FileInfo info = new FileInfo(path);
            if (!info.Exists) return;
            exists = true;
            ticks = info.LastWriteTimeUtc.Ticks;
            length = info.Length;
        }

        internal static (bool NeedsService, bool AnySolidCatalog) For(Document doc)
        {
            try
            {
                // An invalid or null document answers true for both, as does any exception below.
                if (doc == null || !doc.IsValidObject) return (true, true);

                Entry e = new Entry();
                e.Version = Volatile.Read(ref Version);
                e.Es = HangerSettingsStorage.Read(doc);
                e.SidecarPath = HangerSidecarStore.PathFor(doc);
                e.GlobalPath = HangerSettings.DefaultPath;
                Stat(e.SidecarPath, out e.SidecarExists, out e.SidecarTicks, out e.SidecarLength);
                Stat(e.GlobalPath, out e.GlobalExists, out e.GlobalTicks, out e.GlobalLength);

                lock (Gate)
                {
                    try
                    {
                        // Entries for documents no longer valid are dropped before the lookup; if
                        // that check throws, the whole cache is cleared.
                        foreach (Document key in Cache.Keys.Where(d => !d.IsValidObject).ToList())
                            Cache.Remove(key);
                    }
                    catch { Cache.Clear(); }
                    if (Cache.TryGetValue(doc, out Entry hit) && hit.SameInputs(e))
                        return (hit.AutoPlace, hit.AnySolidCatalog);
                }

                string sc = e.SidecarExists ? File.ReadAllText(e.SidecarPath) : null;
                var loaded = HangerSettings.LoadProjectData(e.Es, sc);
                HangerSettings settings = loaded.Item1;

                e.AutoPlace = settings.AutoPlaceEnabled;
                // A null rule list also counts as using a solid catalog.
                e.AnySolidCatalog = settings.Rules == null
                    || settings.Rules.Any(r => r?.UsesSolidCatalog == true);
                lock (Gate) Cache[doc] = e;
                return (e.AutoPlace, e.AnySolidCatalog);
            }
            catch
            {
                return (true, true);
            }
        }
    }
}
