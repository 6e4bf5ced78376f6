using System;

namespace FentaRel
{
    /// <summary>
    /// Identity of this add-in build: the add-in id Revit knows it by (the AddInId of
    /// FentaRel.addin), used for updater ids, and whether the web UI may be served from the
    /// remote host instead of the bundled webui-dist.
    /// </summary>
    internal static class Channel
    {
        public static readonly Guid AddInGuid = new Guid("6b0b6c5e-2f1d-4a57-9d4e-3f0e1a7c9b21");

        /// <summary>
        /// This build configures no remote UI host (WebUiLocator's remote address is a
        /// placeholder), so the bundled web UI is always used.
        /// </summary>
        public static bool RemoteUiEnabled => false;
    }
}
