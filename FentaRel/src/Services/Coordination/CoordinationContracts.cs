using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Coordination
{
    // The messages exchanged with Momentum Companion. CompanionClient writes and reads them as
    // JSON with camel-case names; a field Companion does not send keeps its default.

    public sealed class WireRequest
    {
        public string Operation;
        public string ClientId;
        public string TargetClientId;
        public string RequestId;
        public string PackageId;
        public string IssueId;
        public string LocateIssueId;
        public int Offset;
        public int PageSize;
        public string Query;
        public string ReviewStatus;
        public long ReviewRevision;
        public List<string> SourceModelIds;
        public string ConnectionFingerprint;
        public ModelBinding Binding;
        public HostContext Context;
        // A navigation receipt: the click it answers and how it ended.
        public FocusRequest Focus;
        public string Status;
        public string ResultMessage;
    }

    public sealed class WireResponse
    {
        public bool Success;
        public string Error;
        public string Message;
        public string ServerVersion;
        public List<CoordinationPackage> Packages;
        public List<HostContext> Hosts;
        public List<ModelBinding> Bindings;
        public List<CoordinationIssue> Issues;
        // Clashes of the whole listing or package; Issues may hold fewer.
        public int Total;
        public CoordinationPackage Package;
        public CoordinationIssue Issue;
        public long ReviewRevision;
        public List<ModelIdentityEvidence> Evidence;
        public bool HasMore;
        public int NextOffset;
        public FocusRequest Focus;
        public List<ConnectionCandidate> ConnectionCandidates;
        public bool ConnectionPending;
        public HostAction HostAction;
        public NavisSelectionSnapshot Selection;
    }

    // Work Companion handed to another host; its id follows that work.
    public sealed class HostAction
    {
        public string Id;
    }

    // One reading of an NWD: its clashes and the source models they come from.
    public sealed class CoordinationPackage
    {
        public string Id;
        public string FileName;
        public string SourceKind;
        public string SourceHash;
        public string SourceVersion;
        public string SourceFileHash;
        public string SourceGeometryRevision;
        public string CaptureProfile;
        public string ImportedUtc;
        public bool Complete;
        public int IssueCount;
        // True when Issues holds one page of the package rather than all of it.
        public bool IsPage;
        public List<CoordinationIssue> Issues;
        public List<SourceModel> Models;
        public List<ModelIdentityEvidence> IdentityEvidence;
    }

    public sealed class SourceModel
    {
        public string Id;
        public string DisplayName;
        public string SourceFileName;
        public string ModelGuid;
    }

    public sealed class CoordinationIssue
    {
        public string Id;
        public string PackageId;
        public string SourceId;
        public string Kind;
        public string Title;
        public string TestName;
        public string GroupPath;
        public string Assignee;
        public long Revision;
        // Participants are left out of a summary and sent only when asked for.
        public bool DetailsDeferred;
        public List<ElementReference> Participants;
        public List<JObject> Notes;
    }

    // One element of a clash as the NWD names it.
    public sealed class ElementReference
    {
        public string SourceModelId;
        public string SourceModelName;
        public string DisplayName;
        public string RevitUniqueId;
        public string RevitElementId;
        public string IdentityStatus;
        public string NativeKey;
        public List<ElementProperty> Properties;
    }

    // A Navisworks property of the element or of one of its ancestors, AncestorDepth levels up.
    public sealed class ElementProperty
    {
        public string Category;
        public string Property;
        public string Value;
        public int AncestorDepth;
    }

    // The UniqueIds and numbers-only count of one source model of a package.
    public sealed class ModelIdentityEvidence
    {
        public string SourceModelId;
        public List<string> UniqueIds;
        public int UniqueIdCount;
        public int NumericCount;
        public bool Complete;
    }

    // Which Revit window and model receive a source model's clashes.
    public sealed class ModelBinding
    {
        public string PackageId;
        public string SourceModelId;
        public string TargetClientId;
        public string TargetModelKey;
        public string TargetRevision;
        public bool AllowNumericIds;
        public bool Replace;
    }

    // A remembered model connection Companion offers back to this model.
    public sealed class ConnectionCandidate
    {
        public string PackageId;
        public string SourceModelId;
        public string TargetModelKey;
        public string Fingerprint;
        public bool AllowNumericIds;
        public string PreviousPackageId;
        public string PreviousTargetClientId;
    }

    // One host window as Companion knows it, with the models open in it.
    public sealed class HostContext
    {
        public string ClientId;
        public string Host;
        public int HostYear;
        public int ProcessId;
        public string AdapterVersion;
        public string CapturedUtc;
        public bool HasOpenDocument;
        public string DocumentTitle;
        public string DocumentPath;
        public string DocumentKind;
        public string DocumentKey;
        public string Revision;
        public string ActiveIssueId;
        public string ImportEligibility;
        public string AutoImportState;
        public List<ModelReference> Models = new List<ModelReference>();
    }

    public sealed class ModelReference
    {
        public string Key;
        public string Name;
        public string Path;
        public string Revision;
        public bool IsLinked;
        public string LinkInstanceUniqueId;
        public string OwnerDocumentKey;
        public string ProjectNumber;
    }

    // A click on a clash, sent to one Revit window and model.
    public sealed class FocusRequest
    {
        public string Id;
        public string PackageId;
        public string IssueId;
        public string TargetHost;
        public string TargetClientId;
        public string TargetModelKey;
        public string TargetRevision;
        public string CreatedUtc;
        public bool AllowNumericIds;
        public List<ElementReference> Elements;
    }

    // The Selection Tree branches a Navisworks window returned for one request; each branch is
    // the one the saved-geometry export reads.
    public sealed class NavisSelectionSnapshot
    {
        public string RequestId;
        public string ClientId;
        public bool CanReadSavedGeometry;
        public string UnavailableReason;
        public List<FentaRel.Services.Clash.NwdModelScope.Branch> Branches;
    }
}
