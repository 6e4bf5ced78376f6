/*
 * Answers whether the companion application's executable is present under the current user's local
 * application data Programs folder.
 */
using System;
using System.IO;

namespace FentaRel.Services.Coordination
{
    // Where Momentum Companion is installed for this Windows user.
    internal static class CompanionLauncher
    {
        internal static bool IsInstalled
        {
            get
            {
                // Any exception from resolving the folder or probing the file reads as not
                // installed rather than being thrown.
                try
                {
                    return File.Exists(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Programs", "Momentum Companion", CompanionClient.ProcessName + ".exe"));
                }
                catch { return false; }
            }
        }
    }
}
