using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services.Clash;
using FentaRel.Services.SystemConversion;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        /// <summary>
        /// A reviewed whole-project conduit plan, held until a run starts from it.
        /// </summary>
        private sealed class ProjectReview
        {
            public Document Document;
            public string Token;
            public string Owner;
            public string Id;
            public string CatalogFingerprint;
            public string InputFingerprint;
            public JObject Payload;
            public JObject Input;
            public JObject Plan;
            public Dictionary<string, JObject> Networks;
        }

        /// <summary>
        /// One whole-project conduit job, stepped on Idling one task at a time.
        /// </summary>
        private sealed class ProjectRun
        {
            public string Id;
            public ProjectReview Review;
            public JObject Ledger;
            /// <summary>
            /// The ledger the status text was last read from, so the text is recomputed only when
            /// the ledger object is replaced.
            /// </summary>
            public JObject StatusLedger;
            public string StatusText;
            public string CurrentStage;
            public bool Fatal;
            public bool ExternalChange;
            public bool InStep;
            public bool OwnMutation;
            public string ViewUid;
            public JObject LastDiagnostic;
            public JArray ExistingConduitSegments;
            public JArray Receipts = new JArray();
            public Dictionary<string, JObject> Profiles = new Dictionary<string, JObject>(StringComparer.Ordinal);
            public Dictionary<string, JObject> Takeoffs = new Dictionary<string, JObject>(StringComparer.Ordinal);
            public JObject SharedSupportPlan;
            public int SharedSupportIndex;
            public bool SharedSupportCancelled;
            public bool SharedSupportFinished;
            public string SharedSupportError;
            public JArray SharedSupportReceipts = new JArray();
        }

        /// <summary>
        /// A per-panel conduit assembly preview, keyed by its session id.
        /// </summary>
        private sealed class AssemblyReview
        {
            public Document Document;
            public string Token;
            public string Owner;
            public string WindowToken;
            public string SourceFingerprint;
            public JObject Payload;
            public JObject PreviewReply;
            public bool Accepted;
            public bool WindowClosed;
            /// <summary>
            /// Set while an undo cleanup request for this review is queued.
            /// </summary>
            public bool CleanupQueued;
        }

        /// <summary>
        /// The picked racks and computed options of one bridge preview.
        /// </summary>
        private sealed class BridgeSession
        {
            public string SessionId { get; } = Guid.NewGuid().ToString("N");
            public DateTime CreatedAt;
            public DateTime LastActivity;
            public string DocumentKey;
            public List<(Conduit C, XYZ StartBase, Connector Conn)> SortedA;
            public List<(Conduit C, XYZ StartBase, Connector Conn)> SortedB;
            public List<BridgeOption> Options;
            public double DefaultDz;
            /// <summary>
            /// Source conduit stamps by element id, captured when the preview was made.
            /// </summary>
            public Dictionary<long, string> SourceStamps;
        }

        /// <summary>
        /// One way to bridge the picked pairs; RoutesByPair holds one point route per pair.
        /// </summary>
        private sealed class BridgeOption
        {
            public string Id;
            public string Name;
            public string Description;
            public int ElbowCount;
            public double TotalLengthFt;
            public double DeltaZFt;
            public int SegmentCount;
            public List<List<XYZ>> RoutesByPair;
        }

        /// <summary>
        /// Why no bridge option could be formed, with a suggested change.
        /// </summary>
        private sealed class BridgeFeasibilityDiag
        {
            public string Headline;
            public string IssueKind;
            public double RackAngleDeg;
            public double CurrentDzFt;
            public double CurrentRunFt;
            public double SuggestedDzInch;
            public double SuggestedTargetElevFt;
            public double SuggestedRunFt;
            public List<string> Reasons = new List<string>();
        }

        /// <summary>
        /// The clash review shown in the floating review window.
        /// </summary>
        private sealed class FloatingClashReview
        {
            public Document Document;
            public UIApplication Application;
            public ClashReport Report;
            public ClashReviewLifetime Lifetime;
            public string Error;
            public string ViewMode = "floor";
            public string ViewLabel;
            public string ViewWarning;
            public string PublishedFingerprint;
        }

        /// <summary>
        /// Where a clash was shown: the view, the framed bounds and their label.
        /// </summary>
        private sealed class ClashNavigation
        {
            public View3D View;
            public BoundingBoxXYZ Bounds;
            public string Label;
            public string Warning;
        }

        /// <summary>
        /// Preflight reports of one system-converter run, kept until converted.
        /// </summary>
        private sealed class SystemConverterRun
        {
            public string DocKey;
            public DateTime CachedAtUtc;
            public List<PreflightReport> Reports;
        }

        /// <summary>
        /// Fills the hub's read-only lists. The canonical fields are the keys every parameter-sync
        /// profile maps; the routing classes are the ones assembly/auto-classify writes to
        /// SHOP_Routing; no file names schedule presets or handing values, so those lists start empty.
        /// </summary>
        static FentaRelHubCommand()
        {
            CanonicalFields = new[] { "Spool", "PackageArea", "Status", "Description", "ScheduleNumber" };
            SchedulePresets = new SchedulePreset[0];
            HandingValues = new string[0];
            RoutingClasses = new[] { "In-Wall", "Underground", "Overhead" };
        }

        private sealed class SchedulePreset
        {
            public string Id;
            public string Name;
            public string Icon;
            public string Description;
            public BuiltInCategory Category;
            public string[] Fields;
        }

        /// <summary>
        /// The document and options a Navisworks geometry import job was started for.
        /// </summary>
        private sealed class GeometryOwner
        {
            public Document Document;
            public string DocumentKey;
            public string SourcePath;
            public bool AlsoLink;
            public bool ReplaceEarlier;
            public bool AutoComplete;
            public DateTime CreatedUtc = DateTime.UtcNow;
            public JObject CompletedResult;
        }
    }
}
