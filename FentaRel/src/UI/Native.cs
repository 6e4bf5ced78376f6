using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FentaRel.UI
{
    /// <summary>
    /// Window-system queries of the HUD.
    /// </summary>
    internal static class Native
    {
        private static readonly int OwnProcessId = Process.GetCurrentProcess().Id;

        /// <summary>
        /// True when the foreground window belongs to this (Revit's) process. False when it cannot
        /// be read.
        /// </summary>
        internal static bool IsOwnProcessForeground()
        {
            try
            {
                var window = GetForegroundWindow();
                if (window == IntPtr.Zero) return false;
                GetWindowThreadProcessId(window, out uint processId);
                return processId == (uint)OwnProcessId;
            }
            catch { return false; }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    }
}
