/*
 * Prepares the process to load Navisworks native and managed binaries from one install directory.
 * ResolveInstallDir picks that directory from an override or the registry. PrepareNativeSearchPath
 * then puts it on the DLL search path and PATH, and HookAssemblyResolve serves Navisworks-prefixed
 * assemblies from it. Program runs all three, in that order, before any clash code runs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NavisClashHarness
{
    internal static class NativeLoader
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        // Returns the install dir (override, else registry HKLM Navisworks API Runtime\<major>\Navisworks Manage, value Path).
        public static string ResolveInstallDir(string overrideDir, int apiMajor, out string source)
        {
            // An override is returned without checking that it exists; the caller validates the
            // directory.
            if (!string.IsNullOrEmpty(overrideDir))
            { source = "--navis-dir"; return overrideDir; }
            string ver = apiMajor.ToString();
            string key = "SOFTWARE\\Autodesk\\Navisworks API Runtime\\" + ver + "\\Navisworks Manage";
            // OpenSubKey yields null when the key is absent, so k? lets a missing install fall
            // through to a null result with a null source.
            using (var k = Registry.LocalMachine.OpenSubKey(key))
            {
                string p = k?.GetValue("Path") as string;
                if (!string.IsNullOrEmpty(p)) { source = "HKLM\\" + key; return p; }
            }
            source = null;
            return null;
        }

        public static void PrepareNativeSearchPath(string installDir)
        {
            // SetDllDirectory adds the directory to the search used by native library loads. A
            // failure throws with the last Win32 error code.
            if (!SetDllDirectory(installDir))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SetDllDirectory failed for " + installDir);
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Prepending gives the install dir priority over existing PATH entries. A trailing
            // backslash is trimmed, so C:\Nw\ becomes C:\Nw;<old PATH>.
            Environment.SetEnvironmentVariable("PATH", installDir.TrimEnd('\\') + ";" + path);
        }

        public static void HookAssemblyResolve(string installDir)
        {
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
            {
                var name = new AssemblyName(e.Name);
                string simple = name.Name;
                if (!simple.StartsWith("Autodesk.Navisworks.", StringComparison.OrdinalIgnoreCase)
                    && !simple.StartsWith("Navisworks.", StringComparison.OrdinalIgnoreCase)
                    && !simple.StartsWith("navisworks.", StringComparison.OrdinalIgnoreCase))
                    return null;
                // An assembly already loaded with the same simple name is reused whatever its
                // version, so no second copy is loaded from disk.
                foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                    if (string.Equals(loaded.GetName().Name, simple, StringComparison.OrdinalIgnoreCase))
                        return loaded;
                string candidate = Path.Combine(installDir, simple + ".dll");
                if (File.Exists(candidate))
                {
                    Log.Info("AssemblyResolve: " + e.Name + " -> " + candidate);
                    return Assembly.LoadFrom(candidate);
                }
                Log.Info("AssemblyResolve MISS: " + e.Name);
                return null;
            };
        }
    }
}
