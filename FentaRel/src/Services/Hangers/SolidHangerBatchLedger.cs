/*
 * Tracks a batch of hanger stations through a fixed order of calls: Add plans stations, Seal
 * closes the plan at 3 to 128 entries, Consume and Created record each build, BeginFinal opens
 * verification, Verify rechecks each station, and Finish completes the batch. Every step throws
 * InvalidOperationException through Need when called out of order. Consume and Verify also require
 * that the host proof, context proof and view uid passed in match the ones stored at Add. Requests
 * and hits are copied when added, so later changes the caller makes to its arrays do not reach the
 * ledger. Invalidate clears the ledger and blocks all further calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FentaRel.Services.Hangers;

/// <summary>Snapshot for one verified nominal station.</summary>
internal sealed class SolidHangerBatchRequest
{
    internal long HostId;
    internal string HostUid;
    internal string SelectedId;
    internal string SpringLocation;
    internal string AnchorType;
    internal double[] Center;
    internal double[] Tangent;
    internal double Nominal;
    internal double RodDiameter;
    internal double Offset;
    internal bool AutoFit;
    /// <summary>
    /// The key is the host id followed by the centre coordinates in round-trip form, for example
    /// "42|1.5|2|3". Stations whose coordinates differ in any bit get different keys.
    /// </summary>
    internal string Key => HostId.ToString(CultureInfo.InvariantCulture)
        + "|" + string.Join("|", Center.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
}

/// <summary>Support and link identities selected by a primitive raycast.</summary>
internal sealed class SolidHangerBatchHit
{
    internal long StructureId;
    internal long LinkId;
    internal string StructureUid;
    internal string LinkUid;
    internal string StableReference;
    internal double[] Point;
    internal double[] Normal;
    internal double[] LinkFrame;

    /// <summary>
    /// Arrays are duplicated so that edits to the original hit do not change the stored copy. Null
    /// arrays stay null.
    /// </summary>
    internal SolidHangerBatchHit Copy() => new()
    {
        StructureId=StructureId, LinkId=LinkId, StructureUid=StructureUid,
        LinkUid=LinkUid, StableReference=StableReference,
        Point=Point?.ToArray(), Normal=Normal?.ToArray(), LinkFrame=LinkFrame?.ToArray()
    };
    private static bool Close(double[] a,double[] b,double tolerance,int count)
    {
        // Both arrays must be non-null, exactly count long and finite, and each pair of components
        // must differ by at most the tolerance.
        return a!=null&&b!=null&&a.Length==count&&b.Length==count
            && Enumerable.Zip(a,b,(First,Second)=>(First,Second)).All(pair=>!double.IsNaN(pair.First)
            &&!double.IsInfinity(pair.First)&&!double.IsNaN(pair.Second)
            &&!double.IsInfinity(pair.Second)&&Math.Abs(pair.First-pair.Second)<=tolerance);
    }
    private static bool VectorClose(double[] a,double[] b,double tolerance)
    {
        // Adds a distance test on top of the per-component test. With tolerance 1e-5, differences
        // of 0.8e-5 on all three axes pass per component, but their distance of about 1.39e-5
        // fails.
        return Close(a,b,tolerance,3)&&Enumerable.Zip(a,b,(First,Second)=>(First,Second))
            .Sum(pair=>(pair.First-pair.Second)*(pair.First-pair.Second))<=tolerance*tolerance;
    }
    /// <summary>Strict primitive identity/geometry equality.</summary>
    internal bool Same(SolidHangerBatchHit other)
    {
        // The link frame is compared as 12 values at 1e-9. Ids, uids and the stable reference must
        // be equal exactly.
        return other!=null&&StructureId==other.StructureId&&LinkId==other.LinkId
            &&StructureUid==other.StructureUid&&LinkUid==other.LinkUid
            &&StableReference==other.StableReference
            &&VectorClose(Point,other.Point,1e-5)&&VectorClose(Normal,other.Normal,1e-5)
            &&Close(LinkFrame,other.LinkFrame,1e-9,12);
    }
}

/// <summary>Snapshot ledger of planned, built and verified stations.</summary>
internal sealed class SolidHangerBatchLedger
{
    internal sealed class Entry
    {
        internal string Key, HostProof, ContextProof, ViewUid, ShapeUid;
        internal SolidHangerBatchRequest Request;
        internal SolidHangerBatchHit Hit;
        internal bool Consumed, Verified;
    }

    private readonly Dictionary<string,Entry> entries=new(StringComparer.Ordinal);
    /// <summary>
    /// These flags record the stage the ledger has reached. Invalid is never cleared once set.
    /// </summary>
    private bool sealedPlan, finalizing, invalid, complete;
    internal int Count=>entries.Count;
    internal IEnumerable<Entry> Entries=>entries.Values;
    private static void Need(bool ok,string message)
    {
        if(!ok)throw new InvalidOperationException("Hanger measurement batch: "+message);
    }
    internal void Add(SolidHangerBatchRequest request,SolidHangerBatchHit hit,
        string hostProof,string contextProof,string viewUid)
    {
        Need(!invalid&&!sealedPlan,"plan is no longer writable.");
        // hit.Same(hit) only passes when the hit's point and normal hold 3 finite values and its
        // link frame holds 12.
        Need(request!=null&&request.HostId>0&&!string.IsNullOrWhiteSpace(request.HostUid)
            &&!string.IsNullOrWhiteSpace(request.SelectedId)&&request.Center?.Length==3
            &&request.Tangent?.Length==3
            &&request.Center.Concat(request.Tangent).All(v=>!double.IsNaN(v)&&!double.IsInfinity(v))
            &&hit!=null&&!string.IsNullOrWhiteSpace(hit.StructureUid)
            &&!string.IsNullOrWhiteSpace(hit.StableReference)&&hit.Same(hit),
            "primitive measurement is invalid.");
        Need(!entries.ContainsKey(request.Key),"duplicate planned station.");
        // The key is taken from this private copy, so it cannot change after the entry is stored.
        var immutable=new SolidHangerBatchRequest
        {
            HostId=request.HostId,HostUid=request.HostUid,SelectedId=request.SelectedId,
            SpringLocation=request.SpringLocation,AnchorType=request.AnchorType,
            Center=request.Center.ToArray(),Tangent=request.Tangent.ToArray(),
            Nominal=request.Nominal,RodDiameter=request.RodDiameter,
            AutoFit=request.AutoFit,Offset=request.Offset
        };
        entries.Add(immutable.Key,new Entry
        {
            Key=immutable.Key,Request=immutable,Hit=hit.Copy(),
            HostProof=hostProof,ContextProof=contextProof,ViewUid=viewUid
        });
    }
    internal void Seal()
    {
        // The count bounds are checked only here, so Add itself accepts any number of entries.
        Need(!invalid&&!sealedPlan&&entries.Count>=3&&entries.Count<=128,
            "requires 3–128 verified nominal stations.");
        sealedPlan=true;
    }
    internal Entry Consume(string key,string hostProof,string contextProof,string viewUid)
    {
        Need(!invalid&&sealedPlan&&!finalizing&&!complete,"plan is not available for builds.");
        // A station is checked for repeats before its proofs are compared. A proof mismatch throws
        // before Consumed is set, so that station can still be consumed later.
        Entry entry; Need(entries.TryGetValue(key,out entry)&&!entry.Consumed,"unplanned or repeated build station.");
        Need(entry.HostProof==hostProof&&entry.ContextProof==contextProof
            &&entry.ViewUid==viewUid,"host, source, settings or view changed.");
        entry.Consumed=true;
        return entry;
    }
    internal void Created(Entry entry,string shapeUid)
    {
        Entry planned;
        // The entry must be the same object that is stored in the ledger and already consumed, and
        // its shape uid can be set only once.
        Need(!invalid&&!finalizing&&entry!=null&&entries.TryGetValue(entry.Key,out planned)
            &&ReferenceEquals(planned,entry)&&entry.Consumed&&entry.ShapeUid==null
            &&!string.IsNullOrWhiteSpace(shapeUid),"created support does not belong to this plan.");
        entry.ShapeUid=shapeUid;
    }
    internal void BeginFinal()
    {
        // Verification can begin only after every planned station has been consumed and given a
        // shape uid.
        Need(!invalid&&sealedPlan&&!finalizing&&!complete
            &&entries.Values.All(e=>e.Consumed&&!string.IsNullOrWhiteSpace(e.ShapeUid)),
            "not every planned support was built.");
        finalizing=true;
    }
    internal void Verify(string key,SolidHangerBatchHit actual,
        string hostProof,string contextProof,string viewUid)
    {
        Entry entry=null;
        Need(!invalid&&finalizing&&!complete&&entries.TryGetValue(key,out entry)
            &&!entry.Verified,"final recast is unplanned or repeated.");
        // The recast hit must equal the planned hit under Same, which includes the point and
        // normal within 1e-5.
        Need(entry.HostProof==hostProof&&entry.ContextProof==contextProof
            &&entry.ViewUid==viewUid&&entry.Hit.Same(actual),
            "final structure, rod endpoint, source, settings or host changed.");
        entry.Verified=true;
    }
    internal void Finish()
    {
        // The batch completes only when every entry has been verified.
        Need(!invalid&&finalizing&&!complete&&entries.Values.All(e=>e.Verified),
            "final recasts are incomplete.");
        complete=true;
    }
    internal void Invalidate()
    {
        // Once entries are cleared and invalid is set, every later Need check fails.
        invalid=true; entries.Clear();
    }
}
