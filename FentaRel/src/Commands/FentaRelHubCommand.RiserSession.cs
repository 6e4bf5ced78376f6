/*
 * Holds the state of one riser review: the document, its key and application, the settings, scan
 * and report, a status message, and the preview and navigation state in progress.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services.Clash.Risers;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        private sealed partial class RiserReviewSession
        {
            internal Document Document;
            internal string DocumentKey;
            internal UIApplication Application;
            internal RiserReviewSettings Settings;
            internal RiserReviewScan Scan;
            internal RiserReviewReport Report;
            internal string Message;
            /// <summary>
            /// PreviewId and PreviewStartedUtc describe the running preview; the parameterless
            /// ClearPreview passes null to the one-argument overload.
            /// </summary>
            internal string PreviewId;
            internal DateTime PreviewStartedUtc;
            internal bool Navigating;
            internal ElementId NavigatorId;

            /// <summary>Clears the preview and keeps the current message.</summary>
            internal void ClearPreview() => ClearPreview(null);
        }
    }
}
