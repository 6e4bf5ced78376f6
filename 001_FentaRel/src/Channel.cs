using System;

namespace FentaRel
{
    /// <summary>
    /// What this build of the add-in is: the add-in id Revit knows it by (the AddInId of
    /// FentaRel.addin, which updater ids must carry) and whether the hub may load its pages from
    /// the remote site instead of the local copy shipped with the add-in.
    /// </summary>
    internal static class Channel
    {
        internal static readonly Guid AddInGuid = new Guid("6b0b6c5e-2f1d-4a57-9d4e-3f0e1a7c9b21");

        /// <summary>This build serves the hub from the local pages only.</summary>
        internal static readonly bool RemoteUiEnabled = false;
    }
}
