#nullable disable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.TypeIcons.NativePreview;

/// <summary>
/// The shared native-verdicts file. Per-model journal comments are the fast path but
/// only exist per open document, so one model's results are invisible to the next.
/// This file carries them across models and restarts, so a fresh session starts with
/// the previous session's refusals already in effect. All reads and writes are wrapped
/// in the cross-process mutex; the durable part is stored atomically (see <see cref="NativeVerdicts.Store"/>).
/// </summary>
internal static class NativeVerdicts
{
	private const string MutexName = "Local\\FentaRel.NativePreview";
	private const int MaxEntries = 20;
	private const int LogLimit = 256 * 1024;
	internal const int CleanSessionsToClearStrikes = 3;
	internal const string ClosedWhileWriting = "Revit closed while FentaRel was writing a preview.";
	internal const string ClosedTwice = "Revit closed unexpectedly in two recent sessions that wrote previews.";

	// A mutex left abandoned (its holder died holding it) must never wedge the gate.
	// A wait that times out converts to Busy, and the next model retries.
	private const int MutexWaitMilliseconds = 500;
	private static readonly object sync = new object();
	private static List<VerdictEntry> entries = new List<VerdictEntry>();
	private static readonly HashSet<string> journaled = new HashSet<string>(StringComparer.Ordinal);
	private static readonly HashSet<string> pendingStale = new HashSet<string>(StringComparer.Ordinal);

	/// <summary>
	/// Commit-marker keys seen this session. One raw user action can reach the commit
	/// more than once; without this a second pass would redo the same work under the
	/// same key. Cleared by <see cref="ResetSession"/>.
	/// </summary>
	private static readonly HashSet<string> committedKeys = new HashSet<string>(StringComparer.Ordinal);
	private static readonly Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);

	private static string[] remoteOff;
	private static bool remoteFromManifest;
	private static int remoteVersion;

	// Reading our own process is cheap, but doing it for every marker each time the
	// gate loads would be silly. Cached once.
	private static readonly int ownPid = System.Diagnostics.Process.GetCurrentProcess().Id;
	private static readonly long ownTicks = StartTicks();

	internal static string Folder => Path.Combine(App.UserDataDir, "NativePreview");
	private static string StorePath => Path.Combine(Folder, "gate.json");
	internal static string LogPath => Path.Combine(App.UserDataDir, "logs", "native-preview.log");

	private static long StartTicks()
	{
		try
		{
			using (Process proc = Process.GetCurrentProcess()) return proc.StartTime.ToUniversalTime().Ticks;
		}
		catch
		{
			return 0L;
		}
	}

	/// <summary>
	/// The running add-in version. Read from the assembly's own version rather than
	/// the version policy so a history row can never contradict the file it sits in.
	/// </summary>
	internal static string FentaRelVersion => typeof(App).Assembly.GetName().Version is { } v ? v.Major + "." + v.Minor + "." + v.Build : "?";

    internal static bool StoreUnreadable { get; private set; }

    /// <summary>
    /// True when the store could not be read at all (busy or unreadable) at session
    /// load.
    /// </summary>
    internal static bool StoreUnavailable { get; private set; }

	/// <summary>
	/// Bumped every time the remote off list is applied.
	/// </summary>
	internal static int RemoteVersion => Volatile.Read(ref remoteVersion);

	/// <summary>
	/// True while a commit marker is held.
	/// </summary>
	internal static bool CommitPending
	{
		get
		{
			lock (sync)
				return commitMarker != null;
		}
	}

	internal static void LoadSession(string key, string keyText)
	{
		ProcessStaleMarkers();
		// The session load calls Update with no change, so it only reads the store and reconciles
		// the remote list. It runs after the stale-marker scan so the strikes that scan writes are
		// already in entries.
		StoreResult store = Update(key.Substring(0, 16), key, keyText, null);
		// The key must be at least 16 characters long, because Substring throws otherwise.
		StoreUnavailable = store == StoreResult.Busy || store == StoreResult.Unreadable;
	}

	/// <summary>
	/// True when the startup scan found a stale marker for this model whose strike
	/// could not be written yet.
	/// </summary>
	internal static bool HasPendingStale(string key16)
	{
		lock (sync)
			return key16 != null && pendingStale.Contains(key16);
	}

	internal static VerdictEntry Find(string key16)
	{
		lock (sync)
		{
			return entries.FirstOrDefault(e => e.Key != null
				&& e.Key.StartsWith(key16, StringComparison.Ordinal));
		}
	}

	internal static void ResetSession()
	{
		lock (sync)
		{
			entries = new List<VerdictEntry>();
			StoreUnreadable = false;
			StoreUnavailable = false;
			remoteOff = null;
			remoteFromManifest = false;
			journaled.Clear();
			pendingStale.Clear();
			committedKeys.Clear();
			sessionMarker = null;
			sessionKey16 = null;
			inflightMarker = null;
			commitMarker = null;
			inflightDepth = 0;
		}
		lock (counts)
			counts.Clear();
	}

	/// <summary>
	/// Record a state, code and detail for one model. Strike counting for Revit closing
	/// mid-write is not done here, it is done by a startup scan for stale markers,
	/// making the count immune to which Revit process an event fired in.
	/// </summary>
	internal static StoreResult Store(string key, string keyText, string state,
		string code, string detail)
	{
		if (key == null)
			return StoreResult.Unchanged;
		return Update(key.Substring(0, 16), key, keyText, e =>
		{
			e.State = state;
			e.Code = code;
			e.Detail = detail;
			return true;
		});
	}

	/// <summary>
	/// Take the remote off list from the version policy. Sets an empty list (not
	/// "nothing") when the policy has no file, so a removed block can turn itself
	/// back off rather than staying latched forever.
	/// </summary>
	internal static void ApplyRemoteOff(string[] list)
	{
		// Sorting and de-duplicating makes SameList an order-insensitive comparison. For example,
		// {"b","a","a"} and {"a","b"} both end up as ["a","b"], so neither triggers a rewrite.
		string[] normalized = (list ?? Array.Empty<string>())
			.Where(v => !string.IsNullOrWhiteSpace(v))
			.Select(v => v.Trim())
			.Distinct(StringComparer.Ordinal)
			.OrderBy(v => v, StringComparer.Ordinal)
			.ToArray();
		lock (sync)
		{
			remoteOff = normalized;
			remoteFromManifest = true;
		}
		// A changed remote list changes every effective native decision, which
		// invalidates the per-session settings value cache.
		Interlocked.Increment(ref remoteVersion);
		// Persist whether or not anything changed in memory, so an untouched session
		// still remembers the last known manifest.
		Update(null, null, null, null);
	}

	internal static bool IsRemoteOff(string versionBuild)
	{
		lock (sync)
		{
			// A "*" entry turns the preview off for every build, and any other entry has to match
			// versionBuild exactly. Null means no list is known yet, read as not off.
			return remoteOff != null && (remoteOff.Contains("*") || remoteOff.Contains(versionBuild));
		}
	}

	/// <summary>
	/// Read-modify-write under the mutex. <paramref name="change"/> edits the entry
	/// keyed by <paramref name="key16"/>; without a key or change only the remote list
	/// is reconciled. The write happens only when something actually changed.
	/// </summary>
	private static StoreResult Update(string key16, string key, string keyText, Func<VerdictEntry, bool> change, Action written = null)
	{
		lock (sync)
		{
			try
			{
				using (Mutex mutex = new Mutex(false, MutexName))
				{
					bool entered;
					try
					{
						entered = mutex.WaitOne(MutexWaitMilliseconds);
					}
					catch (AbandonedMutexException)
					{
						// WaitOne throws AbandonedMutexException when the previous holder died;
						// the wait still acquires the mutex, so the read-modify-write goes ahead
						// and the finally releases it as usual.
						entered = true;
					}
					if (!entered)
						return StoreResult.Busy;
					try
					{
						// A Corrupt read has already moved the bad file aside and returns an empty
						// list, so the update carries on and writes a fresh store. Only a Failed
						// read stops here.
						if (Read(out List<VerdictEntry> list, out string[] remoteFromDisk) == ReadResult.Failed)
							return StoreResult.Unreadable;
						bool changed = false;
						// Preserve the remote off list the version policy set this session instead of
						// overwriting it with whatever was on disk. A different list on disk is
						// rewritten. Without a manifest (offline, bad signature) the list on disk stands.
						if (!remoteFromManifest)
							remoteOff = remoteFromDisk;
						else if (!SameList(remoteFromDisk, remoteOff))
							changed = true;
						if (key16 != null && change != null)
						{
							VerdictEntry entry = list.FirstOrDefault(e => e.Key != null
								&& e.Key.StartsWith(key16, StringComparison.Ordinal));
							bool fresh = entry == null;
							if (fresh)
								entry = new VerdictEntry { Key = key ?? key16, KeyText = keyText ?? "" };
							if (change(entry))
							{
								if (fresh) list.Add(entry);
								// A match found by key16 prefix alone gets the full key and text
								// once a caller supplies them, so the startup scan, which passes
								// null, never blanks them.
								if (key != null) entry.Key = key;
								if (keyText != null) entry.KeyText = keyText;
								entry.Version = FentaRelVersion;
								entry.Utc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
								changed = true;
							}
						}
						if (changed)
						{
							// Entries sort newest first by the fixed-width UTC string, so ordinal
							// order matches time order. With 25 entries only the 20 newest are
							// written, and an entry with no Utc drops off first.
							list = list
								.OrderByDescending(e => e.Utc ?? "", StringComparer.Ordinal)
								.Take(MaxEntries)
								.ToList();
							Write(list, remoteOff);
							written?.Invoke();
						}
						// The in-memory copy is replaced even when nothing was written, so Find
						// reflects what was on disk at the last read.
						entries = list;
						return changed ? StoreResult.Written : StoreResult.Unchanged;
					}
					finally
					{
						mutex.ReleaseMutex();
					}
				}
			}
			catch (Exception)
			{
				return StoreResult.Unreadable;
			}
		}
	}

	private static bool SameList(string[] a, string[] b) =>
		(a ?? Array.Empty<string>()).SequenceEqual(b ?? Array.Empty<string>(), StringComparer.Ordinal);

	private static ReadResult Read(out List<VerdictEntry> list, out string[] remote)
	{
		remote = Array.Empty<string>();
		list = new List<VerdictEntry>();
		string path = StorePath;
		if (!File.Exists(path))
			return ReadResult.Missing;
		string raw;
		try
		{
			raw = File.ReadAllText(path);
		}
		catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
		{
			return ReadResult.Failed;
		}
		try
		{
			JObject o = JObject.Parse(raw);
			if (!(o["entries"] is JArray array))
				throw new JsonException("gate.json has no entries.");
			foreach (JObject item in array.OfType<JObject>())
			{
				// A missing state reads as "None". Any value outside the four known states makes
				// the whole file count as corrupt rather than skipping that entry.
				string state = (string)item["state"] ?? "None";
				if (state != "None" && state != "Verified" && state != "Refused" && state != "Tripped")
					throw new JsonException($"Unknown state {state}.");
				list.Add(new VerdictEntry
				{
					Key = (string)item["key"],
					KeyText = (string)item["keyText"],
					State = state,
					Code = (string)item["code"],
					Detail = (string)item["detail"],
					Version = (string)item["version"],
					Utc = (string)item["utc"],
					Reported = (string)item["reported"],
					Noted = (string)item["noted"],
					Strikes = (int?)item["strikes"] ?? 0,
					CleanSessions = (int?)item["clean"] ?? 0
				});
			}
			if (o["remoteOff"] is JArray remoteArray)
				remote = remoteArray.Select(v => (string)v).Where(v => !string.IsNullOrWhiteSpace(v)).ToArray();
			return ReadResult.Read;
		}
		catch (Exception)
		{
			// StoreUnreadable stays set for the rest of the session once any read hits corrupt
			// content; only ResetSession clears it.
			StoreUnreadable = true;
			try
			{
				string bad = Path.Combine(Folder, "gate.bad");
				// The bad file is kept for inspection. If it cannot be moved, Failed is returned
				// rather than Corrupt, so the store is not overwritten while its content is still
				// in place.
				File.Copy(path, bad, true); File.Delete(path);
			}
			catch
			{
				return ReadResult.Failed;
			}
			list.Clear();
			remote = Array.Empty<string>();
			return ReadResult.Corrupt;
		}
	}

	private static void Write(List<VerdictEntry> list, string[] remote)
	{
		JObject o = new JObject
		{
			["schema"] = 1,
			["entries"] = new JArray(list.Select(e => new JObject
			{
				["key"] = e.Key,
				["keyText"] = e.KeyText,
				["state"] = e.State,
				["code"] = e.Code,
				["detail"] = e.Detail,
				["version"] = e.Version,
				["utc"] = e.Utc,
				["reported"] = e.Reported,
				["noted"] = e.Noted,
				["strikes"] = e.Strikes,
				["clean"] = e.CleanSessions
			})),
			["remoteOff"] = new JArray((remote ?? Array.Empty<string>()).Cast<object>().ToArray())
		};
		Directory.CreateDirectory(Folder);
		string path = StorePath;
		// Write to a unique file in the store's own folder and then move it over the
		// store. Never open the store path itself for writing: it can be a reparse
		// point at a file a standard user cannot write, which would wedge the gate in
		// Store on every session.
		string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		File.WriteAllText(temp, o.ToString(Formatting.Indented));
		try
		{
			if (File.Exists(path))
				File.Replace(temp, path, null);
			else
				File.Move(temp, path);
		}
		finally
		{
			try
			{
				if (File.Exists(temp))
					File.Delete(temp);
			}
			catch
			{
			}
		}
	}

	// --- markers ---
	// One file per wrapped section, named after its model's key16 and the session it
	// belongs to. The StartTime check stops a later process with a reused pid from
	// matching. Files are tiny and get deleted on a clean exit.
	private static string MarkerPath(string key16, string kind) =>
		Path.Combine(Folder, key16 + "." + ownPid + "." + ownTicks + "." + kind);

	private static string WriteMarker(string key16, string kind)
	{
		Directory.CreateDirectory(Folder);
		string path = MarkerPath(key16, kind);
		File.WriteAllText(path, DateTime.UtcNow.ToString("o"));
		return path;
	}

	private static string inflightMarker;
	private static string sessionMarker;
	private static string sessionKey16;
	private static string commitMarker;
	private static int inflightDepth;

	/// <summary>
	/// Held around a wrapped call. Refcounted, so nested calls share one marker file.
	/// Dispose when the wrapped call ends.
	/// </summary>
	/// <param name="key16">Model key16.</param>
	/// <returns>A disposable marker, or null if markers are disabled or the write fails.</returns>
	internal static Marker Inflight(string key16)
	{
		// ownTicks is 0 when the process start time could not be read. Markers are then skipped
		// entirely, since the stale scan could not match them to this process.
		if (key16 == null || ownTicks == 0) return null;
		lock (sync)
		{
			// Only the outermost call writes the file; nested calls only bump the depth, and the
			// file goes when the last Marker is disposed.
			if (inflightDepth == 0)
			{
				try { inflightMarker = WriteMarker(key16, "inflight"); }
				catch
				{
					// Returning null leaves inflightDepth unchanged. A caller disposing with
					// "using" must tolerate null.
					return null;
				}
			}
			inflightDepth += 1;
			return new Marker();
		}
	}

	/// <summary>
	/// One session marker per process. Its removal on a clean exit is how a Revit
	/// closed mid-session is told apart from one that shut down normally.
	/// </summary>
	internal static void SessionWrite(string key16)
	{
		if (key16 == null || ownTicks == 0) return;
		lock (sync)
		{
			if (sessionMarker != null) return;
			try
			{
				sessionMarker = WriteMarker(key16, "session");
				sessionKey16 = key16;
			}
			catch { }
		}
	}

	/// <summary>
	/// Claim this model's commit marker. Returns false when one is already in flight
	/// or this key was already committed this session, so the caller skips doing it
	/// again.
	/// </summary>
	/// <param name="key16">Model key16.</param>
	/// <returns>True when this call owns the marker and should do the work, false otherwise.</returns>
	internal static bool BeginCommitMarker(string key16)
	{
		if (key16 == null || ownTicks == 0) return false;
		lock (sync)
		{
			// The key is added to committedKeys even when the marker write below fails, so a
			// failed write still blocks a retry for that key this session.
			if (commitMarker != null || !committedKeys.Add(key16)) return false;
			try
			{
				commitMarker = WriteMarker(key16, "commit");
				return true;
			}
			catch
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Drop the commit marker, so a real mid-write crash is still told apart from a
	/// finished commit. No-op unless a commit marker is held.
	/// </summary>
	internal static void EndCommitMarker()
	{
		lock (sync)
		{
			if (commitMarker == null) return;
			try { File.Delete(commitMarker); }
			catch { }
			commitMarker = null;
			// committedKeys is kept until the session is reset.
		}
	}

	private static bool Alive(int pid, long ticks)
	{
		// This process's own markers always match, which keeps the scan from striking the live
		// session.
		if (pid == ownPid) return ticks == ownTicks;
		Process proc;
		try { proc = Process.GetProcessById(pid); }
		catch (ArgumentException) { return false; }
		catch (InvalidOperationException) { return false; }
		using (proc)
		{
			try
			{
				// A reused pid for anything but Revit must never match: treat not-Revit as
				// not-alive so the strike is still counted.
				if (!string.Equals(proc.ProcessName, "Revit", StringComparison.OrdinalIgnoreCase))
					return false;
				// The start time must match to the tick, so a Revit started later under the same
				// pid does not hide the stale marker.
				return !proc.HasExited && proc.StartTime.ToUniversalTime().Ticks == ticks;
			}
			catch (Exception error) when (error is Win32Exception || error is InvalidOperationException || error is NotSupportedException)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Scans the folder for markers left by Revit processes that are no longer running.
	/// A "session" marker counts as one strike, an "inflight" or "commit" marker trips
	/// the model on its own. A marker is deleted only once its verdict is written.
	/// </summary>
	private static void ProcessStaleMarkers()
	{
		string[] files;
		try
		{
			if (!Directory.Exists(Folder)) return;
			files = Directory.GetFiles(Folder);
		}
		catch { return; }
		foreach (string file in files)
		{
			string[] parts = Path.GetFileName(file).Split('.');
			// Names must split into exactly key16.pid.ticks.kind. Temp and .bad files and foreign
			// names have other part counts and are skipped.
			if (parts.Length != 4 || parts[0].Length != 16) continue;
			string kind = parts[3];
			if (kind != "inflight" && kind != "commit" && kind != "session") continue;
			if (!int.TryParse(parts[1], out int pid) || !long.TryParse(parts[2], out long ticks)) continue;
			if (Alive(pid, ticks)) continue; // a live Revit (including this session's own markers)
			StoreResult recorded = Update(parts[0], null, null, e =>
			{
				// The existence check runs under the mutex, so if another Revit processes the same
				// marker first, this pass changes nothing and does not count it a second time.
				if (!File.Exists(file)) return false;
				if (kind != "session")
				{
					e.State = "Tripped";
					e.Code = "NP-OFF-TRIPPED";
					e.Detail = ClosedWhileWriting;
				}
				else
				{
					e.CleanSessions = 0;
					// Two strikes trip the model. For example, with Strikes at 1, one more stale
					// session marker makes it 2 and the model is tripped. Any strike also resets
					// the clean-session streak.
					if (++e.Strikes >= 2)
					{
						e.State = "Tripped";
						e.Code = "NP-OFF-TRIPPED";
						e.Detail = ClosedTwice;
					}
				}
				return true;
			}, written: () =>
			{
				// Only once the strike is safely on disk. Deleting the marker before the
				// write would leave no record at all when the write fails.
				try { File.Delete(file); } catch { }
			});
			if (recorded == StoreResult.Busy || recorded == StoreResult.Unreadable)
			{
				// The write did not land, so the marker is still the only record of
				// this close. Remember it for the run.
				lock (sync)
					pendingStale.Add(parts[0]);
			}
		}
	}

	/// <summary>
	/// Emit one line and store the state. Appended once per (<paramref name="key16"/>, code)
	/// per session to Revit's journal and recorded to the shared verdicts file; the log line
	/// is written only when the stored entry actually changed.
	/// </summary>
	internal static void Report(
		Autodesk.Revit.ApplicationServices.Application app,
		string key, string key16, string keyText, string versionBuild, string code, string detail)
	{
		string line = string.Join("\t",
			DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
			code,
			key16 ?? "-",
			versionBuild ?? "-",
			FentaRelVersion,
			Clean(detail));
		bool fresh;
		lock (sync)
			fresh = journaled.Add((key16 ?? "-") + " " + code);
		if (fresh)
		{
			try { app?.WriteJournalComment("FentaRel native preview: " + line.Replace('\t', ' '), false); }
			catch { /* a journal comment is advisory, the shared file still records it */ }
		}
		if (key == null)
			return;
		// Only an actual write touches the log, so an unchanged verdict does not
		// rewrite gate.json and the log on every close.
		StoreResult stored = Update(key16, key, keyText, e =>
		{
			if (e.Reported == code)
				return false;
			e.Reported = code;
			return true;
		});
		// A Busy or Unreadable result also logs, so a verdict that could not be saved still leaves
		// a trace.
		if (stored != StoreResult.Unchanged)
			AppendLog(line);

		// Notice of a real off switch, once per code. Everything else on this channel is already in
		// the log and the journal.
		string hud = HudMessage(code, detail, versionBuild);
		VerdictEntry entry = Find(key16);
		// The entry comes from the store, so a HUD line shows at most once per code per model
		// across sessions. It is marked only when the HUD callback runs.
		if (hud == null || entry == null || entry.Noted == code)
			return;
		try
		{
			FentaRel.UI.FloatingHud.PostMessageWhenReady(hud, () =>
				MarkNoted(key, keyText, key16, code));
		}
		catch
		{
			// Best effort. The line is in the local log either way.
		}
	}

	/// <summary>
	/// Record a HUD line as shown, so the next close does not say it again.
	/// </summary>
	private static void MarkNoted(string key, string keyText, string key16, string code)
	{
		try
		{
			Update(key16, key, keyText, e =>
			{
				if (e.Noted == code)
					return false;
				e.Noted = code;
				return true;
			});
		}
		catch
		{
		}
	}

	private static string Clean(string text) => (text ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

	/// <summary>
	/// The single user-facing line for a verdict, or null when it is not one a user can do
	/// anything about.
	/// </summary>
	internal static string HudMessage(string code, string detail, string build)
	{
		// An override ON shares the version's verdict placeholder. Say what actually changed.
		if (code == "NP-ON-PROBE")
			return $"Properties preview is on for Revit {build}.";
		string reason = Reason(code, detail);
		return reason == null ? null : $"Properties preview is off for Revit {build}: {reason}. Type images still work.";
	}

	private static string Reason(string code, string detail)
	{
		if (code == null) return null;
		int colon = code.IndexOf(':');
		// A code may carry ":name". The stem picks the wording and the name is mapped to its
		// method, falling back to the raw tail. For example, "NP-OFF-MISSING:x" gives "Revit no
		// longer has" followed by the method of x, or "x" itself.
		string stem = colon < 0 ? code : code[..colon];
		string tail = colon < 0 ? null : code[(colon + 1)..];
		string function = tail == null ? null
			: NativeContract.Functions.FirstOrDefault(f => f.Name == tail)?.Method ?? tail;
		switch (stem)
		{
			case "NP-OFF-CHANGED":
			case "NP-OFF-TARGET":
			case "NP-OFF-LAYOUT":
				return "Revit changed " + function;
			case "NP-OFF-MISSING":
				return "Revit no longer has " + function;
			case "NP-OFF-TRIPPED":
				// The mid-write flavour is told apart by its detail.
				return detail != null && detail.StartsWith("Revit closed while", StringComparison.Ordinal)
					? "Revit closed while FentaRel was writing a preview"
					: "Revit closed unexpectedly in two recent sessions that wrote previews";
			case "NP-OFF-REMOTE":
				return "FentaRel turned it off for this Revit build";
			case "NP-OFF-STORE":
				return "its settings file could not be read";
			case "NP-OFF-REGEN":
				return "Revit could not regenerate a preview";
			case "NP-OFF-REFUSED":
			case "NP-OFF-SELFTEST":
			case "NP-OFF-GATE":
			case "NP-POISON":
			case "NP-PROBE":
				return "a FentaRel safety check did not pass";
			default:
				return null;
		}
	}

	internal static void AppendLog(string line)
	{
		try
		{
			string path = LogPath;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			FileInfo info = new FileInfo(path);
			if (info.Exists && info.Length > LogLimit)
				{ File.Copy(path, path + ".1", true); File.Delete(path); }
			File.AppendAllText(path, line + Environment.NewLine);
		}
		catch
		{
			// Diagnostic only.
		}
	}

	// --- local counters (session only, summary at session end) ---

	internal static void Count(string what)
	{
		lock (counts)
			counts[what] = counts.TryGetValue(what, out int c) ? c + 1 : 1;
	}

	internal static IDictionary<string, int> Counts()
	{
		lock (counts)
			return new Dictionary<string, int>(counts, StringComparer.Ordinal);
	}

	internal static void Shutdown()
	{
		string marker;
		string markerKey16;
		lock (sync)
		{
			marker = sessionMarker;
			markerKey16 = sessionKey16;
			sessionMarker = null;
			sessionKey16 = null;
		}
		// The commit marker is dropped before the session marker is processed.
		EndCommitMarker();
		if (marker != null)
		{
			// A session that shuts down normally counts as clean. Enough clean
			// sessions in a row clear the strikes.
			VerdictEntry entry = markerKey16 == null ? null : Find(markerKey16);
			if (entry != null && entry.Strikes > 0)
			{
				// Strikes are re-checked inside the update because another process may have
				// cleared them since Find ran. Three clean shutdowns in a row reset them to zero.
				Update(markerKey16, null, null, e =>
				{
					if (e.Strikes == 0) return false;
					if (++e.CleanSessions >= CleanSessionsToClearStrikes)
					{
						e.Strikes = 0;
						e.CleanSessions = 0;
					}
					return true;
				});
			}
			// The marker is deleted even if the clean-session update did not land, because a
			// normal exit must not count as a strike.
			try { File.Delete(marker); }
			catch { }
		}
		string detail;
		lock (counts)
		{
			// With no counters, the summary line is skipped but the markers above are still
			// processed.
			if (counts.Count == 0) return;
			detail = string.Join(", ", counts.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Key + " " + c.Value));
			counts.Clear();
		}
		AppendLog(string.Join("\t",
			DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
			"NP-SUMMARY",
			NativeGate.Key16 ?? "-",
			NativeGate.VersionBuild ?? "-",
			FentaRelVersion,
			"state " + (NativeGate.Code ?? "unchecked") + "; " + detail));
	}

	private enum ReadResult
	{
		Missing,
		Read,
		Corrupt,
		Failed
	}

	// --- wrapping ---

	/// <summary>
	/// A started marker file that must be removed however the guarded call exits.
	/// A file left behind is read as "Revit was writing when it closed".
	/// </summary>
	internal sealed class Marker : IDisposable
	{
		public void Dispose()
		{
			lock (sync)
			{
				// The guard keeps an extra Dispose from driving the depth negative or deleting a
				// marker held by a newer outer call.
				if (inflightDepth <= 0) return;
				if (--inflightDepth == 0 && inflightMarker != null)
				{
					try { File.Delete(inflightMarker); }
					catch { }
					inflightMarker = null;
				}
			}
		}
	}

	internal enum StoreResult
	{
		Written,
		Unchanged,
		Busy,
		Unreadable
	}
}
