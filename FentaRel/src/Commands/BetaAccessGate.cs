using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using FentaRel.Services.Auth;
using FentaRel.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    /// <summary>
    /// Closed-beta access gate. Access is granted only when the beta build has not expired and
    /// the signed-in Momentum account's status says betaApproved; any failure to get that answer
    /// denies (fail-closed). Account actions (auth/*) are the only ones that pass without it, so
    /// a user can still sign in.
    /// </summary>
    internal static class BetaAccessGate
    {
        /// <summary>
        /// True for the hub's account actions, which must reach the sign-in service without the
        /// gate.
        /// </summary>
        public static bool IsAccountAction(string action, JObject payload)
        {
            return action != null && action.StartsWith("auth/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Null when the current account may use FentaRel; otherwise a failed reply whose "error"
        /// says why.
        /// </summary>
        public static JObject AccessError(Document doc, UIDocument uidoc)
        {
            if (AppRuntimeService.IsBetaBuildExpired())
                return Denied("This beta build has expired. Download the latest FentaRel beta installer to continue.", null);
            JObject status;
            try { status = MomentumAuthService.Instance.Status(doc, uidoc, false); }
            catch (Exception ex) { return Denied("FentaRel access could not be verified: " + ex.Message, null); }
            if ((bool?)status?["betaApproved"] == true) return null;
            string reason = (string)status?["error"] ?? (string)status?["message"];
            return Denied(string.IsNullOrWhiteSpace(reason)
                ? "Open Account in the FentaRel Hub and sign in with an account that has FentaRel access."
                : reason, status);
        }

        /// <summary>
        /// Gate for ribbon entries. When access is missing the user is told why and the hub pane
        /// is shown, where only the account actions answer, so the user can sign in; the caller
        /// then stops.
        /// </summary>
        public static bool EnsureToolbarAccess(UIApplication uiapp)
        {
            var uidoc = uiapp?.ActiveUIDocument;
            var error = AccessError(uidoc?.Document, uidoc);
            if (error == null) return true;
            try
            {
                // A null handler keeps the pane's handler, which is the hub's Route either way.
                FentaRelPane.Instance.Bind(uiapp, null);
                uiapp.GetDockablePane(FentaRelPane.PaneId).Show();
            }
            catch { /* the message below still tells the user what is missing */ }
            TaskDialog.Show("FentaRel", (string)error["error"]);
            return false;
        }

        private static JObject Denied(string message, JObject status)
        {
            var reply = new JObject { ["ok"] = false, ["accessDenied"] = true, ["error"] = message };
            if (status != null) reply["account"] = status;
            return reply;
        }
    }
}
