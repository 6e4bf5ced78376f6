/*
 * Decides, per process, whether the native type preview may call internal Revit functions, and
 * keeps that answer in shared static fields (state, table, code, detail, key). Evaluate checks the
 * host process, the module locations and the year, hashes a build identity into a key, consults
 * stored verdicts, resolves each contract export into a NativeTable, fingerprints the function
 * bytes and their call targets, and then checks the reflected proxy members. Table hands out the
 * table in Verified or Probation, while IsOn is true only in Verified. An unproven build stays in
 * Probation until ProbePassed promotes it; Trip also stores a Refused verdict, while OffForProcess
 * only reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FentaRel.Services.TypeIcons.NativePreview;

// Rechecks the host, the export identities, and the reflected API members in one fixed order. The
// first mismatch turns the preview off for the process. There is no repair and nothing is removed.
internal static class NativeGate
{
    /// <summary>
    /// Returns null in Unchecked and Off, so a table is never handed out when a check failed; in
    /// Probation it is handed out for the document-open check even though IsOn is false.
    /// </summary>
    internal static NativeTable Table
    {
        get { return state == GateState.Verified || state == GateState.Probation ? table : null; }
    }

    /// <summary>
    /// Goes through Current, so the first call triggers the evaluation; a build on probation
    /// answers false here.
    /// </summary>
    internal static bool IsOn(Autodesk.Revit.ApplicationServices.Application app)
    {
        return Current(app) == GateState.Verified && table != null;
    }

    // Evaluates the gate on first use and applies a remote switch the settings file announces.
    internal static GateState Current(Autodesk.Revit.ApplicationServices.Application app)
    {
        // Without an application nothing can be evaluated, so the last state is returned without
        // running Evaluate or the remote check.
        if (app == null)
        {
            return state;
        }
        if (state == GateState.Unchecked)
        {
            Evaluate(app);
        }
        // Evaluate and ApplyRemote both record the remote version they saw, so the switch is
        // reapplied only after the announced version moves.
        if (NativeVerdicts.RemoteVersion != seenRemote)
        {
            ApplyRemote(app);
        }
        return state;
    }

    // A test may switch the module between Revit builds in one process. Production loads it once.
    internal static void Reset()
    {
        state = GateState.Unchecked;
        year = null;
        versionBuild = null;
        keyText = null;
        key16 = null;
        key = null;
        detail = null;
        code = null;
        table = null;
        seenRemote = -1;
        breakSection = null;
        breakTarget = null;
        failAfter = null;
        flipHash = null;
        removeExport = null;
        forceProbation = false;
        selfTestEntry = IntPtr.Zero;
        // The collaborators' counters and session data are cleared as well, so the next Current
        // call evaluates from scratch.
        NativeCalls.CallCount = 0;
        NativeVerdicts.ResetSession();
        NativeTypePreview.ResetSession();
    }

    // Test hook. The named function is treated as if it were not exported.
    internal static void RemoveExport(string function)
    {
        removeExport = function;
    }

    // Test hook. The named function is treated as if Revit had changed its bytes.
    internal static void FlipHash(string function)
    {
        flipHash = function;
    }

    // Test hook. The proven registry is ignored, so the document-open check runs.
    internal static void ForceProbation()
    {
        forceProbation = true;
    }

    // Test hook. Step throws once the named step has completed.
    internal static void FailAfter(string step)
    {
        failAfter = step;
    }

    // Test hook. The named function's first call target is reported as broken.
    internal static void BreakTarget(string function)
    {
        breakTarget = function;
    }

    // Test hook. The named function is treated as if it lay outside executable code.
    internal static void BreakSection(string function)
    {
        breakSection = function;
    }

    // Test hook. SelfTest also runs against a copy of the table whose InitPath is this entry.
    internal static void SelfTestEntry(IntPtr entry)
    {
        selfTestEntry = entry;
    }

    // Runs the native self-test on the table, and again on a copy whose InitPath is the test entry
    // when one is set.
    internal static void SelfTest(NativeTable t)
    {
        // The plain table is tested first; if it throws, the borrowed copy is not run, and the
        // copy leaves the original's InitPath untouched.
        NativeCalls.SelfTest(t);
        if (selfTestEntry != IntPtr.Zero)
        {
            NativeTable borrowed = t.Copy();
            borrowed.InitPath = selfTestEntry;
            NativeCalls.SelfTest(borrowed);
        }
    }

    // Test hook. Fails once the named step has completed.
    internal static void Step(string name)
    {
        // With no failure step set, nothing matches and this returns.
        if (failAfter != null && failAfter == name)
        {
            throw new NativeContractViolation(name, "QA failure after " + name + ".");
        }
    }

    // The identity that goes into the key, as JSON, for a diagnostic consumer.
    internal static string IdentityJson()
    {
        // revitModules is set once the host checks pass and key once the identity is hashed, so
        // before that there is nothing to describe.
        if (revitModules == null || key == null)
        {
            return null;
        }
        // Only the three Revit DLLs are listed; mfc140u.dll enters keyText but not this list.
        string modules = string.Join(",", revitModules.Select(delegate(LoadedModule m)
        {
            return "{\"name\":\"" + m.Name + "\",\"fileVersion\":\"" + m.FileVersion
                + "\",\"timeDateStamp\":" + m.TimeDateStamp + ",\"sizeOfImage\":" + m.SizeOfImage + "}";
        }));
        // year goes in unquoted, as in {"year":2025,...}; the contract hash is the same constant
        // that Evaluate appends to keyText.
        return "{\"year\":" + year + ",\"versionBuild\":\"" + versionBuild
            + "\",\"contractVersion\":\"63fd27812c7ea2041b80aea3758c95f37e02ec6c679c77449e799b6c127e6e7f"
            + "\",\"sequenceVersion\":2,\"key16\":\"" + key16
            + "\",\"modules\":[" + modules + "]}";
    }

    /// <summary>
    /// Unlike OffForProcess, this stores a Refused verdict under the key, so a later session with
    /// the same identity stops at the NP-OFF-REFUSED check; without a key16 there is nothing to
    /// store it under.
    /// </summary>
    internal static void Trip(Autodesk.Revit.ApplicationServices.Application app, string reason, string why)
    {
        state = GateState.Off;
        table = null;
        code = reason;
        detail = why;
        if (key16 != null)
        {
            NativeVerdicts.Store(key, keyText, "Refused", reason, why);
        }
        NativeVerdicts.Report(app, key, key16, keyText, versionBuild, reason, why);
    }

    /// <summary>
    /// Turns the preview off and reports it without storing a verdict, so the next process runs the
    /// whole evaluation again.
    /// </summary>
    internal static void OffForProcess(Autodesk.Revit.ApplicationServices.Application app, string reason, string why)
    {
        state = GateState.Off;
        table = null;
        code = reason;
        detail = why;
        NativeVerdicts.Report(app, key, key16, keyText, versionBuild, reason, why);
    }

    internal static void ProbePassed(Autodesk.Revit.ApplicationServices.Application app)
    {
        // Only a build on probation can be promoted; calls in Verified, Off or Unchecked change
        // nothing.
        if (state != GateState.Probation)
        {
            return;
        }
        state = GateState.Verified;
        code = OnProbe;
        detail = "The document-open check passed.";
        // The stored Verified verdict lets the next session take the cached path in Evaluate,
        // which still runs one self-test.
        NativeVerdicts.Store(key, keyText, "Verified", OnProbe, detail);
        NativeVerdicts.SessionWrite(key16);
        NativeVerdicts.Report(app, key, key16, keyText, versionBuild, code, detail);
    }

    private static void Off(Autodesk.Revit.ApplicationServices.Application app, string reason, string why)
    {
        OffForProcess(app, reason, why);
    }

    /// <summary>
    /// Used for both turning off and turning back on when the announced remote version changes.
    /// </summary>
    private static void ApplyRemote(Autodesk.Revit.ApplicationServices.Application app)
    {
        seenRemote = NativeVerdicts.RemoteVersion;
        // Before Evaluate has read the build there is nothing to match, but the version still
        // counts as seen.
        if (versionBuild == null)
        {
            return;
        }
        bool remoteOff = NativeVerdicts.IsRemoteOff(versionBuild);
        if (remoteOff && state != GateState.Off)
        {
            // No verdict is stored here, so lifting the switch later can turn the preview back on.
            Off(app, "NP-OFF-REMOTE", "FentaRel turned the preview off for this Revit build.");
        }
        else if (!remoteOff && state == GateState.Off && code == "NP-OFF-REMOTE")
        {
            // Only an off caused by the remote switch is undone, and it is undone by running every
            // check again, not by restoring the earlier state.
            state = GateState.Unchecked;
            Evaluate(app);
        }
    }

    /// <summary>
    /// Every failure calls Off and returns, so later checks run only when all earlier ones passed;
    /// any exception not handled inside ends as NP-OFF-GATE.
    /// </summary>
    private static void Evaluate(Autodesk.Revit.ApplicationServices.Application app)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Recording the version here keeps Current from calling ApplyRemote straight after a fresh
        // evaluation.
        seenRemote = NativeVerdicts.RemoteVersion;
        table = null;
        try
        {
            // Both must hold, so a 64-bit process on another architecture such as ARM64 is refused
            // too.
            if (!Environment.Is64BitProcess || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                Off(app, "NP-OFF-HOST", "Requires Revit x64.");
                return;
            }
            // The null name asks for the process's main module, which must be Revit.exe.
            LoadedModule exe = NativeCalls.FindModule(null);
            if (exe == null || !exe.Name.Equals("Revit.exe", StringComparison.OrdinalIgnoreCase))
            {
                Off(app, "NP-OFF-HOST", "Not hosted in Revit.");
                return;
            }
            string folder = Path.GetDirectoryName(exe.Path);
            Assembly api = typeof(Autodesk.Revit.DB.Document).Assembly;
            // The managed API assembly must sit beside Revit.exe; SamePath compares full paths,
            // ignoring case.
            if (api.GetName().Name != "RevitAPI" || !SamePath(api.Location, Path.Combine(folder, "RevitAPI.dll")))
            {
                Off(app, "NP-OFF-HOST", "The Revit API is not loaded from the Revit folder.");
                return;
            }
            year = app.VersionNumber;
            versionBuild = app.VersionBuild;
            // Any other year, for example "2024", goes off with NP-OFF-YEAR before any module is
            // read.
            if (year != "2025" && year != "2026")
            {
                Off(app, "NP-OFF-YEAR", "Revit " + year + " has no native preview contract.");
                return;
            }
            LoadedModule api2 = NativeCalls.FindModule("RevitAPI.dll");
            Dictionary<string, LoadedModule> modules = new Dictionary<string, LoadedModule>(StringComparer.OrdinalIgnoreCase);
            // Each DLL must come from the Revit folder and carry a file version, because its
            // description goes into the key.
            foreach (string dll in new[] { "Utility.dll", "LegendComponentDB.dll", "RevitDB.dll" })
            {
                LoadedModule lm = NativeCalls.FindModule(dll);
                if (lm == null || !SamePath(lm.Path, Path.Combine(folder, dll)) || lm.FileVersion == null)
                {
                    Off(app, "NP-OFF-HOST", dll + " is not loaded from the Revit folder.");
                    return;
                }
                modules[dll] = lm;
            }
            LoadedModule mfc = NativeCalls.FindModule("mfc140u.dll");
            // mfc140u.dll is accepted from either System32 or the Revit folder, compared by
            // directory.
            if (mfc == null || mfc.FileVersion == null
                || (!SamePath(Path.GetDirectoryName(mfc.Path), Environment.SystemDirectory)
                    && !SamePath(Path.GetDirectoryName(mfc.Path), folder)))
            {
                Off(app, "NP-OFF-HOST", "mfc140u.dll is not loaded from System32 or the Revit folder.");
                return;
            }
            modules["mfc140u.dll"] = mfc;
            if (api2 == null || !SamePath(api2.Path, Path.Combine(folder, "RevitAPI.dll")) || exe.FileVersion == null)
            {
                Off(app, "NP-OFF-HOST", "The Revit API module cannot be read.");
                return;
            }
            revitModules = new[] { modules["Utility.dll"], modules["LegendComponentDB.dll"], modules["RevitDB.dll"] };

            // keyText reads like "year 2025; build <build>; Revit.exe <ver>; RevitAPI <ver>
            // <mvid>; <four module descriptions>; contract <hash>", so any module or assembly
            // change gives a different key.
            List<string> parts = new List<string>
            {
                "year " + year, "build " + versionBuild, "Revit.exe " + exe.FileVersion,
                "RevitAPI " + api2.FileVersion + " " + api.ManifestModule.ModuleVersionId.ToString("N"),
            };
            foreach (string dll in new[] { "Utility.dll", "LegendComponentDB.dll", "RevitDB.dll", "mfc140u.dll" })
            {
                parts.Add(modules[dll].Describe());
            }
            parts.Add("contract 63fd27812c7ea2041b80aea3758c95f37e02ec6c679c77449e799b6c127e6e7f");
            keyText = string.Join("; ", parts);
            // key is 64 lowercase hex digits; key16, its first 16, names the stored verdict and
            // the crash marker.
            key = Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(keyText)));
            key16 = key.Substring(0, 16);
            // The session must be loaded before the pending-marker, verdict and remote lookups
            // below.
            NativeVerdicts.LoadSession(key, keyText);

            // A crash marker still pending from an earlier session keeps the preview off for this
            // one.
            if (NativeVerdicts.HasPendingStale(key16))
            {
                Off(app, "NP-OFF-STORE", "A crash marker of an earlier session could not be recorded.");
                return;
            }
            // existing is kept for the verifiedCached decision after the byte checks.
            VerdictEntry existing = NativeVerdicts.Find(key16);
            if (existing != null && existing.State == "Refused")
            {
                Off(app, "NP-OFF-REFUSED", "Refused earlier: " + existing.Code + ". " + existing.Detail);
                return;
            }
            // A Tripped verdict carries its own detail, which is passed on unchanged.
            if (existing != null && existing.State == "Tripped")
            {
                Off(app, "NP-OFF-TRIPPED", existing.Detail);
                return;
            }
            if (NativeVerdicts.IsRemoteOff(versionBuild))
            {
                Off(app, "NP-OFF-REMOTE", "FentaRel turned the preview off for this Revit build.");
                return;
            }

            // Gather every export the contract names.
            NativeTable t = new NativeTable { RevitFolder = folder };
            Dictionary<long, string> addresses = new Dictionary<long, string>();
            foreach (NativeFunction function in NativeContract.Functions)
            {
                LoadedModule owner = modules[function.Dll];
                // The RemoveExport hook makes the named function look unexported.
                IntPtr address = function.Name == removeExport ? IntPtr.Zero : NativeCalls.Export(owner, function.Export);
                if (address == IntPtr.Zero)
                {
                    Off(app, "NP-OFF-MISSING:" + function.Name, "Revit no longer exports " + function.Method + ".");
                    return;
                }
                // The section holding the first byte must be an executable .text section.
                LoadedSection section = owner.SectionOf(address.ToInt64(), 1);
                if (section == null || section.Name != ".text" || !section.Executable || function.Name == breakSection)
                {
                    Off(app, "NP-OFF-LAYOUT:" + function.Name, function.Method + " is not in executable code.");
                    return;
                }
                string other;
                if (addresses.TryGetValue(address.ToInt64(), out other))
                {
                    Off(app, "NP-OFF-LAYOUT:" + function.Name, function.Method + " shares its address with " + other + ".");
                    return;
                }
                addresses[address.ToInt64()] = function.Name;
                SetEntry(t, function.Name, address);
            }
            foreach (NativeData data in NativeContract.Data)
            {
                LoadedModule owner = modules[data.Dll];
                IntPtr address = NativeCalls.Export(owner, data.Export);
                // The 8 bytes starting at the export must lie in one section.
                LoadedSection section = address == IntPtr.Zero ? null : owner.SectionOf(address.ToInt64(), 8);
                if (address == IntPtr.Zero)
                {
                    Off(app, "NP-OFF-MISSING:" + data.Name, "Revit no longer exports " + data.Name + ".");
                    return;
                }
                // A vtable must lie in read-only, non-executable .rdata and must not share an
                // address with any function or earlier vtable.
                if (section == null || section.Name != ".rdata" || section.Executable || section.Writable
                    || addresses.ContainsKey(address.ToInt64()))
                {
                    Off(app, "NP-OFF-LAYOUT:" + data.Name, data.Name + " is not read-only data.");
                    return;
                }
                addresses[address.ToInt64()] = data.Name;
                // Any data entry not named LegendVtable fills RasterVtable.
                if (data.Name == "LegendVtable")
                {
                    t.LegendVtable = address;
                }
                else
                {
                    t.RasterVtable = address;
                }
            }
            // Catches a contract whose data list lacks one of the two vtable names.
            if (t.LegendVtable == IntPtr.Zero || t.RasterVtable == IntPtr.Zero)
            {
                Off(app, "NP-OFF-LAYOUT:data", "The contract does not name both vtables.");
                return;
            }

            // Fail closed before execution: reject any byte, call-slot, or managed reflection drift.
            foreach (NativeFunction function in NativeContract.Functions)
            {
                LoadedModule owner = modules[function.Dll];
                // Every function was added to addresses in the first loop, so First finds its
                // address.
                long address = addresses.First(delegate(KeyValuePair<long, string> a) { return a.Value == function.Name; }).Key;
                bool targetProblem;
                string fingerprint = Fingerprint(function, owner, address, modules, out targetProblem);
                if (fingerprint != null)
                {
                    // targetProblem separates bytes that matched but call a wrong target
                    // (NP-OFF-TARGET) from bytes that matched no variant (NP-OFF-CHANGED).
                    Off(app, (targetProblem ? "NP-OFF-TARGET:" : "NP-OFF-CHANGED:") + function.Name, fingerprint);
                    return;
                }
            }
            // Runs after the byte checks and fills the MethodInfo fields that ModelHandle needs.
            string reflection = CheckReflection();
            if (reflection != null)
            {
                Off(app, "NP-OFF-MISSING:" + reflection, "The Revit API no longer has " + reflection + ".");
                return;
            }

            // ForceProbation disregards both the proven list and a cached Verified verdict.
            bool provenNow = !forceProbation && IsProven(modules);
            bool verifiedCached = !forceProbation && existing != null && existing.State == "Verified";
            // An unreadable or busy store stops only a build that is not proven.
            if (NativeVerdicts.StoreUnreadable && !provenNow)
            {
                Off(app, "NP-OFF-STORE", "The preview settings file could not be read. It was renamed to gate.bad.");
                return;
            }
            if (NativeVerdicts.StoreUnavailable && !provenNow)
            {
                Off(app, "NP-OFF-STORE", "The preview settings file was in use or could not be read.");
                return;
            }

            // Proven and cached builds still get one self-test, run under a crash marker.
            table = t;
            if (provenNow || verifiedCached)
            {
                // Inflight gives null when the marker cannot be written, and the self-test then
                // does not run.
                using (NativeVerdicts.Marker marker = NativeVerdicts.Inflight(key16))
                {
                    if (marker == null)
                    {
                        table = null;
                        Off(app, "NP-OFF-STORE", "The crash marker cannot be written.");
                        return;
                    }
                    try
                    {
                        SelfTest(t);
                    }
                    catch (NativeContractViolation v)
                    {
                        // A contract violation is stored as Refused through Trip, so this identity
                        // stays off in later sessions too.
                        Trip(app, "NP-OFF-SELFTEST", v.Message);
                        return;
                    }
                    catch (SEHException se)
                    {
                        // ErrorCode is shown as eight hex digits, for example 80004005.
                        Trip(app, "NP-OFF-SELFTEST", "The AString self-test raised a native exception (" + se.ErrorCode.ToString("X8") + ").");
                        return;
                    }
                }
                state = GateState.Verified;
                // code tells which path enabled the preview: the proven list or an earlier passed
                // document-open check.
                code = provenNow ? OnProven : OnProbe;
                detail = provenNow
                    ? "Revit " + versionBuild + " is a proven build."
                    : "The document-open check passed earlier.";
            }
            else
            {
                // Probation hands out the table through Table while IsOn stays false, until
                // ProbePassed.
                state = GateState.Probation;
                code = InProbation;
                detail = "Unproven build. The check runs when a document opens.";
            }
            // Off already reports on failing paths; this reports the Verified or Probation result.
            NativeVerdicts.Report(app, key, key16, keyText, versionBuild, code, detail);
        }
        catch (Exception ex)
        {
            // The exception can come after the table was assigned, so it is cleared before going
            // off.
            table = null;
            Off(app, "NP-OFF-GATE", ex.GetBaseException().Message);
        }
        finally
        {
            // Recorded for every evaluation, including failed ones.
            gateMilliseconds = clock.Elapsed.TotalMilliseconds;
        }
    }

    // Sets one table entry by contract name.
    private static void SetEntry(NativeTable t, string name, IntPtr address)
    {
        // An unknown contract name throws, and Evaluate turns that into NP-OFF-GATE.
        switch (name)
        {
            case "InitPath":
                t.InitPath = address;
                break;
            case "DestroyPath":
                t.DestroyPath = address;
                break;
            case "ReadPng":
                t.ReadPng = address;
                break;
            case "RasterWidth":
                t.RasterWidth = address;
                break;
            case "RasterHeight":
                t.RasterHeight = address;
                break;
            case "Acquire":
                t.Acquire = address;
                break;
            case "Raster":
                t.Raster = address;
                break;
            case "IsTypePreview":
                t.IsTypePreview = address;
                break;
            case "ComponentType":
                t.ComponentType = address;
                break;
            case "SetComponentType":
                t.SetComponentType = address;
                break;
            case "PreviewIdReference":
                t.PreviewIdReference = address;
                break;
            case "SetPreviewId":
                t.SetPreviewId = address;
                break;
            default:
                throw new InvalidOperationException("The contract names an unknown function " + name + ".");
        }
    }

    /// <summary>
    /// Returns null when the bytes match one variant and all its call targets check out, otherwise
    /// a message. Memory is read once per distinct variant length. Each mask zeroes a 4-byte
    /// relative displacement before hashing, so the hash does not depend on where the targets lie,
    /// and each target is checked separately instead.
    /// </summary>
    private static string Fingerprint(NativeFunction function, LoadedModule module, long address,
        Dictionary<string, LoadedModule> modules, out bool targetProblem)
    {
        targetProblem = false;
        LoadedSection section = module.SectionOf(address, 1);
        // When the start address has no section, every length is skipped and the result is the
        // changed message.
        foreach (int length in function.Variants.Select(delegate(NativeVariant v) { return v.Length; }).Distinct())
        {
            // A length that would run past the end of the section is skipped, not read.
            if (section == null || !section.Contains(address, length))
            {
                continue;
            }
            // If the memory cannot be read at this length, the next length is tried.
            byte[] bytes = NativeCalls.SafeRead(address, length);
            if (bytes == null)
            {
                continue;
            }
            foreach (NativeVariant variant in function.Variants.Where(delegate(NativeVariant v) { return v.Length == length; }))
            {
                // Each variant masks its own copy, because masks differ per variant and the
                // unmasked bytes are still needed to decode targets.
                byte[] copy = (byte[])bytes.Clone();
                bool sane = true;
                foreach (NativeMask mask in variant.Masks)
                {
                    // The 4 masked bytes and End must fit within the length, with End at or past
                    // Offset + 4; a variant with a bad mask is skipped.
                    if (mask.Offset < 0 || mask.Offset + 4 > length || mask.End < mask.Offset + 4 || mask.End > length)
                    {
                        sane = false;
                        break;
                    }
                    Array.Clear(copy, mask.Offset, 4);
                }
                if (!sane)
                {
                    continue;
                }
                string hash = Hex(SHA256.Create().ComputeHash(copy));
                if (function.Name == flipHash)
                {
                    // The FlipHash hook changes the first hex digit, so no variant can match.
                    hash = (hash[0] == '0' ? "1" : "0") + hash.Substring(1);
                }
                if (hash != variant.Sha256)
                {
                    continue;
                }
                bool first = true;
                foreach (NativeMask mask in variant.Masks)
                {
                    // The displacement is read from the unmasked bytes and counted from End. For
                    // example, address 0x1000, End 14 and displacement 0x20 give 0x1000 + 0xE +
                    // 0x20 = 0x102E.
                    long target = address + mask.End + BitConverter.ToInt32(bytes, mask.Offset);
                    // BreakTarget affects only the first mask of the matched variant.
                    string problem = first && function.Name == breakTarget ? "a target QA broke" : CheckTarget(mask.Target, target, module, modules);
                    first = false;
                    if (problem != null)
                    {
                        targetProblem = true;
                        // A matched variant with a bad target ends the check; other variants are
                        // not tried.
                        return function.Method + " calls a changed target (" + problem + ").";
                    }
                }
                return null;
            }
        }
        // Reached when no variant of any length matched.
        return "Revit changed " + function.Method + ".";
    }

    // A target is an import slot in this module, a direct call to a module export, or an address
    // that must lie inside a named section here. Nothing else is allowed.
    private static string CheckTarget(string target, long address, LoadedModule module, Dictionary<string, LoadedModule> modules)
    {
        // target has the form "KIND rest", for example "IMP X.dll!Name", "IMP X.dll!#12", "EXP
        // Name" or "SEC .rdata"; a target without a space has an empty rest.
        int space = target.IndexOf(' ');
        string kind = space < 0 ? target : target.Substring(0, space);
        string rest = space < 0 ? "" : target.Substring(space + 1);
        int bang;
        switch (kind)
        {
            case "IMP":
                bang = rest.IndexOf('!');
                // A missing '!' or an empty DLL name before it is malformed.
                if (bang <= 0)
                {
                    return "malformed import " + rest;
                }
                break;
            case "EXP":
                bang = -1;
                break;
            case "SEC":
                bang = -1;
                break;
            default:
                return "unknown target kind " + kind;
        }

        if (kind == "IMP")
        {
            string dll = rest.Substring(0, bang);
            string entry = rest.Substring(bang + 1);
            // The import slot is a pointer, so its 8 bytes must lie inside a section of this
            // module.
            if (module.SectionOf(address, 8) == null)
            {
                return "import slot outside " + module.Name;
            }
            LoadedModule owner;
            // The gathered modules are looked up first, then any module loaded in the process.
            if (!modules.TryGetValue(dll, out owner))
            {
                owner = NativeCalls.FindModule(dll);
            }
            if (owner == null)
            {
                return dll + " is not loaded";
            }
            IntPtr want;
            int ordinal;
            // "#12" resolves ordinal 12; a '#' followed by no number falls back to lookup by name.
            want = entry.StartsWith("#", StringComparison.Ordinal) && int.TryParse(entry.Substring(1), out ordinal)
                ? NativeCalls.ExportByOrdinal(owner, ordinal) : NativeCalls.Export(owner, entry);
            if (want == IntPtr.Zero)
            {
                return dll + " has no " + entry;
            }
            long slot;
            // The slot must hold exactly the address the import resolves to now.
            if (!NativeCalls.SafeReadInt64(address, out slot) || slot != want.ToInt64())
            {
                return "import slot for " + entry;
            }
            return null;
        }
        if (kind == "EXP")
        {
            // The call must land exactly on this module's own export of that name.
            IntPtr exported = NativeCalls.Export(module, rest);
            if (exported == IntPtr.Zero || exported.ToInt64() != address)
            {
                return "call to " + rest;
            }
            return null;
        }
        // Any SEC target only has to lie in the section it names.
        LoadedSection section = module.SectionOf(address, 1);
        if (section == null || section.Name != rest)
        {
            return "address outside " + rest;
        }
        return null;
    }

    /// <summary>
    /// A build is proven when year, VersionBuild and exactly three module records match, each
    /// module found among the gathered ones with the same FileVersion, TimeDateStamp and
    /// SizeOfImage. RevitAPI and Revit.exe are not compared here.
    /// </summary>
    private static bool IsProven(Dictionary<string, LoadedModule> modules)
    {
        int y;
        if (!int.TryParse(year, out y))
        {
            return false;
        }
        foreach (ProvenBuild build in NativeContract.Proven)
        {
            if (build.Year != y || build.VersionBuild != versionBuild || build.Modules.Length != 3)
            {
                continue;
            }
            bool same = true;
            foreach (ProvenModule want in build.Modules)
            {
                LoadedModule lm;
                if (!modules.TryGetValue(want.Name, out lm) || lm.FileVersion != want.FileVersion
                    || lm.TimeDateStamp != want.TimeDateStamp || lm.SizeOfImage != want.SizeOfImage)
                {
                    same = false;
                    break;
                }
            }
            if (same)
            {
                return true;
            }
        }
        return false;
    }

    // The reflected members the proxies are resolved from. Checked through the API, in managed code.
    private static string CheckReflection()
    {
        // Each lookup needs the previous one's return type, and the name of the first member not
        // found is returned.
        typeProxy = typeof(Autodesk.Revit.DB.ElementType).GetMethod("getProxyAsElementTypeProxy",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (typeProxy == null)
        {
            return "getProxyAsElementTypeProxy";
        }
        typeNative = typeProxy.ReturnType.GetMethod("getNativeObjectAsElementType",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        // The native accessor must return a pointer to a type named ElementType; only the name is
        // compared.
        if (typeNative == null || !typeNative.ReturnType.IsPointer || typeNative.ReturnType.GetElementType()?.Name != "ElementType")
        {
            return "getNativeObjectAsElementType";
        }
        elementProxy = typeof(Autodesk.Revit.DB.Element).GetMethod("getProxyAsElementProxy",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (elementProxy == null)
        {
            return "getProxyAsElementProxy";
        }
        elementNative = elementProxy.ReturnType.GetMethod("getNativeObjectAsElement",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (elementNative == null || !elementNative.ReturnType.IsPointer || elementNative.ReturnType.GetElementType()?.Name != "Element")
        {
            return "getNativeObjectAsElement";
        }
        return null;
    }

    // Resolves the native object of one element through the two reflected proxy levels.
    internal static unsafe IntPtr ModelHandle(Autodesk.Revit.DB.Element element, bool type)
    {
        // Resolves in two steps: the proxy from the element, then the native pointer from the
        // proxy; each failure becomes a NativeContractViolation.
        if (element == null || !element.IsValidObject)
        {
            throw new NativeContractViolation("element", "The element is no longer valid.");
        }
        MethodInfo proxy = type ? typeProxy : elementProxy;
        MethodInfo native = type ? typeNative : elementNative;
        // These fields stay null until CheckReflection has run in Evaluate.
        if (proxy == null || native == null)
        {
            throw new NativeContractViolation("reflection", "The Revit API members were not checked.");
        }
        object p;
        object m;
        try
        {
            p = proxy.Invoke(element, null);
            // A null proxy leaves m null, which the Pointer check below rejects.
            m = p == null ? null : native.Invoke(p, null);
        }
        catch (TargetInvocationException e)
        {
            throw new NativeContractViolation("element", "Revit did not hand out the element: " + e.GetBaseException().Message);
        }
        Pointer pointer = m as Pointer;
        if (!(m is Pointer))
        {
            throw new NativeContractViolation("element", "Revit handed out no native element.");
        }
        // Pointer.Unbox yields the void* that the reflected accessor returned.
        return (IntPtr)Pointer.Unbox(pointer);
    }

    private static bool SamePath(string left, string right)
    {
        // GetFullPath resolves relative parts, so "C:\Revit\.\RevitDB.dll" matches
        // "c:\revit\RevitDB.dll"; a null on either side never matches.
        return left != null && right != null && string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    }

    internal static string Hex(byte[] bytes)
    {
        // Writes two lowercase digits per byte, so {0x0A, 0xFF} becomes "0aff"; keys and variant
        // hashes are compared in this form.
        StringBuilder sb = new StringBuilder(bytes.Length * 2);
        foreach (byte b in bytes)
        {
            sb.Append(b.ToString("x2"));
        }
        return sb.ToString();
    }

    internal static GateState State
    {
        get { return state; }
    }

    internal static string Code
    {
        get { return code; }
    }

    internal static string Detail
    {
        get { return detail; }
    }

    internal static long CallCount
    {
        // Passes through the NativeCalls counter that Reset sets to zero.
        get { return NativeCalls.CallCount; }
    }

    internal static string Key
    {
        get { return key; }
    }

    internal static string Key16
    {
        get { return key16; }
    }

    internal static string VersionBuild
    {
        get { return versionBuild; }
    }

    internal static double GateMilliseconds
    {
        get { return gateMilliseconds; }
    }

    /// <summary>
    /// These codes are reported, and OnProbe is also stored with the Verified verdict.
    /// </summary>
    internal const string OnProven = "NP-ON-PROVEN";
    internal const string OnProbe = "NP-ON-PROBE";
    internal const string InProbation = "NP-PROBATION";

    private const long InvalidId = -1;
    private static GateState state = GateState.Unchecked;
    private static string code;
    private static string detail;
    private static NativeTable table;
    private static string key;
    private static string key16;
    private static string keyText;
    /// <summary>
    /// -1 means no remote version has been recorded yet.
    /// </summary>
    private static int seenRemote = -1;
    private static string versionBuild;
    private static string year;
    private static double gateMilliseconds;
    /// <summary>
    /// The three Revit DLLs in a fixed order, used only by IdentityJson.
    /// </summary>
    private static LoadedModule[] revitModules;

    /// <summary>
    /// Test-hook fields; while they are null, false or zero they change nothing.
    /// </summary>
    private static string removeExport;
    private static string flipHash;
    private static string failAfter;
    private static string breakTarget;
    private static string breakSection;
    private static bool forceProbation;
    private static IntPtr selfTestEntry = IntPtr.Zero;
    /// <summary>
    /// Filled by CheckReflection and read by ModelHandle.
    /// </summary>
    private static MethodInfo typeProxy;
    private static MethodInfo typeNative;
    private static MethodInfo elementProxy;
    private static MethodInfo elementNative;
}
