/*
 * Builds a hanger purchasing takeoff, as a JSON object, from the Revit DirectShapes whose
 * ApplicationId marks them as solid catalog hangers. Build visits each such shape in element-id
 * order and reads its host identity and saved state. VerifyFreshness then checks that the pipe,
 * placement, size, insulation and attachment still match what was measured. Build copies the saved
 * report and fills any gaps from legacy shared parameters. Validation failures for a single hanger
 * become issue entries keyed by mark and do not abort the run. Summarize turns each record into a
 * row through Row, expands rows into purchasing components and rod cuts, and merges identical
 * entries by summing their quantities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers;

/// <summary>
/// Derives the authoritative hanger Takeoff from FentaRel-owned DirectShapes.
/// </summary>
public static class SolidHangerTakeoff
{
    /// <summary>
    /// Maps report field names to shared-parameter GUIDs so ReadLegacy can fall back to parameter
    /// values when the saved report lacks a field. The ordinal comparer makes key lookups
    /// case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, Guid> Legacy = new(StringComparer.Ordinal)
    {
        ["FF_Manufacturer"]=new("f8ccc042-d527-5eef-326c-18f688a1eef2"),
        ["FF_Model"]=new("26309680-d42d-53f4-7727-1a2b8f274963"),
        ["FF_NominalSize"]=new("cb2f0a5f-bab1-21be-56d5-7cf8d08e0686"),
        ["FF_SupportType"]=new("6ec8ebb7-9c97-8a8e-15fd-cab92bfacb06"),
        ["FF_Shield"]=new("492a81b7-e1ff-eb87-6863-dd6f454cd06d"),
        ["FF_SpringIsolated"]=new("bc20a4da-571c-761d-ced1-7938abc1f9af"),
        ["FF_Quantity"]=new("64d26edd-9857-7b59-fd50-128c4d80d4a1"),
        ["FF_IsolatorFrame"]=new("a135be4a-9969-eefe-374a-d46b0e050499"),
        ["FF_SpringLoadStatus"]=new("63716260-284c-5baf-17bb-da97839bf2c2"),
        ["FF_AttachmentStatus"]=new("49421eac-ecd0-7ae8-5aee-5d8d5a85087f"),
        ["FF_LowerRodLength"]=new("f1285e47-4931-b0ea-114b-95e57dc9de52"),
        ["FF_UpperRodLength"]=new("cee25730-4b7c-19be-6ca0-4b5efa9504e5"),
        ["FF_LowerRodDiameter"]=new("487bd605-ba5f-ae6a-3af6-b952e5a2b200"),
        ["FF_UpperRodDiameter"]=new("5173a242-4f56-8190-7deb-3be80805a5ef"),
        ["FentaRel_RodDiameter"]=new("af000001-f16e-4e00-9000-000000000003"),
        ["FF_RodData"]=new("57ba4d96-3f8b-1e8d-8ca3-0b1f5cb7cea1"),
        ["FF_AnchorManufacturer"]=new("f00f886a-d789-509c-b9e6-316eecead112"),
        ["FF_AnchorModel"]=new("11cee8aa-5331-58a5-a55f-e1dc7e1ad809"),
        ["FF_AnchorQuantity"]=new("a19bbece-735b-52c1-a71a-d8d55d7a69b2"),
        ["FF_AnchorRodDiameter"]=new("a7f34e8b-2b8d-5c21-b497-d04cb90be8d0"),
        ["FF_AnchorSelectionStatus"]=new("22a5d0d4-8cbd-521f-993f-860153278692"),
    };

    /// <summary>
    /// Returns the Summarize result. Its hangerCount counts every owned shape found, including ones
    /// that failed validation, while reportedHangerCount counts only the rows that were built.
    /// </summary>
    public static JObject Build(Document document)
    {
        // This is a plain InvalidOperationException rather than the private validation type, so it
        // reaches the caller instead of becoming an issue entry.
        if (document is null) throw new InvalidOperationException("Open a project before creating a hanger takeoff.");
        // owned collects the mark/state/report/rodData records that Summarize later turns into
        // rows; issues collects per-hanger failures.
        var owned=new List<JObject>();
        var issues=new JArray();
        // Counted before any validation, so hangers that end up only in issues still contribute to
        // hangerCount.
        int ownedCount=0;
        // Ordering by element id keeps the order of records and issues stable from one run to the
        // next.
        foreach(var shape in new FilteredElementCollector(document).OfClass(typeof(DirectShape)).Cast<DirectShape>()
            .Where(s=>s.ApplicationId=="FentaRel.SolidCatalogHanger").OrderBy(s=>s.Id.Value))
        {
            ownedCount++;
            string mark=shape.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
            // A blank or missing mark gets a placeholder so every issue and row still has a label.
            if(string.IsNullOrWhiteSpace(mark)) mark="Unmarked hanger";
            try
            {
                // The host read must succeed, yield a non-empty unique id and report no conflict;
                // if any of these fails, the hanger is recorded as an issue.
                if(!SolidCatalogHangerService.ReadHostIdentity(shape,out string hostUniqueId,out string hostConflict)||string.IsNullOrWhiteSpace(hostUniqueId)||!string.IsNullOrWhiteSpace(hostConflict))
                    throw new TakeoffValidationException("The hanger's host record is missing or ambiguous. Review it before purchasing.");
                var state=SolidCatalogHangerService.ReadState(shape);
                if(state is null) throw new TakeoffValidationException("The hanger's saved report is unavailable.");
                // Any mismatch here throws TakeoffValidationException, so a stale hanger is listed
                // only as an issue and never reaches the rows.
                VerifyFreshness(document,shape,hostUniqueId,state);
                var report=state["report"] as JObject;
                // The report is deep-cloned so that legacy fills written into row leave the saved
                // state untouched. A missing report yields an empty row, which leaves every field
                // to the legacy fallback.
                var row=report is null ? new JObject() : (JObject)report.DeepClone();
                var rodData=state["rodData"] as JObject;

                // Writes a field only when the row lacks it or holds JSON null,
                // NeedsLegacyFallback allows it, and the parameter exists with a value. A
                // parameter that fails IsExpected aborts this hanger with an issue. Parameters
                // stored as ElementId are not copied.
                void ReadLegacy(string name,Guid id)
                {
                    if(row[name]is not null && row[name]!.Type!=JTokenType.Null) return;
                    if(!NeedsLegacyFallback(name,state,rodData)) return;
                    var p=shape.get_Parameter(id);
                    if(p is null||!p.HasValue) return;
                    Need(SolidHangerLegacyFields.IsExpected(document,id,name),
                        "An existing hanger reporting field has been renamed or uses a different data type. Review its definition before purchasing.");
                    if(p.StorageType==StorageType.String) row[name]=p.AsString();
                    else if(p.StorageType==StorageType.Integer) row[name]=p.AsInteger();
                    else if(p.StorageType==StorageType.Double) row[name]=p.AsDouble();
                }

                // FF_RodData is resolved first so that a parsed rodData can suppress the rod
                // length and diameter fallbacks in the loop below.
                if(rodData is null) ReadLegacy("FF_RodData",Legacy["FF_RodData"]);
                // Parsing happens only for a non-empty string. Malformed JSON throws, which the
                // general catch reports as unreadable data.
                if(rodData is null&&!string.IsNullOrWhiteSpace(Text(row,"FF_RodData")))
                    rodData=JObject.Parse(Text(row,"FF_RodData"));
                // The remaining fields are read only after rodData is settled, because
                // NeedsLegacyFallback depends on it.
                foreach(var field in Legacy.Where(f=>f.Key!="FF_RodData")) ReadLegacy(field.Key,field.Value);
                // state and rodData are cloned so each record is independent of the objects read
                // from the shape.
                owned.Add(new JObject{["mark"]=mark,["state"]=state.DeepClone(),["report"]=row,["rodData"]=rodData?.DeepClone()});
            }
            catch(Autodesk.Revit.Exceptions.RegenerationFailedException){ throw; }
            catch(TakeoffValidationException ex)
            {
                // Validation messages are shown as written, since they already tell the user what
                // to do.
                issues.Add(new JObject{["mark"]=mark,["reason"]=ex.Message});
            }
            catch(Exception)
            {
                // Any other failure is replaced by a generic message, so unexpected exception text
                // never reaches the takeoff.
                issues.Add(new JObject{["mark"]=mark,["reason"]="The saved hanger ownership or report data could not be read. Review this hanger before purchasing."});
            }
        }
        return Summarize(owned,issues,ownedCount);
    }

    /// <summary>
    /// Returns "" for a null object, a missing key, or any non-string token. For example, an
    /// integer 5 gives "" rather than "5".
    /// </summary>
    private static string Text(JObject data,string key)=>data?[key]?.Type==JTokenType.String ? (string)data[key]! : "";

    /// <summary>
    /// Packs the state into booleans and passes them to the policy: whether any structure reference
    /// exists, whether an anchor is recorded, and whether a level id pair exists. The level
    /// elevation goes in as NaN when absent, along with the rod end Z. The result also requires the
    /// attachment text to equal the status the policy derives from the level name. Because
    /// SavedPoint runs while the arguments are evaluated, a missing rodEndFeet throws instead of
    /// returning false.
    /// </summary>
    private static bool ValidLevelRecord(JObject state,string attachment)=>
        SolidHangerAttachmentPolicy.ValidLevelRecord(Text(state,"attachmentMode"),
            !string.IsNullOrWhiteSpace(Text(state,"structureUniqueId"))||
            !string.IsNullOrWhiteSpace(Text(state,"linkUniqueId"))||
            !string.IsNullOrWhiteSpace(Text(state,"structureReference"))||
            Number(state,"structureElementId").GetValueOrDefault(-1)>=0||
            Number(state,"linkElementId").GetValueOrDefault(-1)>=0,
            state["anchor"] is JObject||!string.IsNullOrWhiteSpace(Text(state,"anchorType"))&&Text(state,"anchorType")!="none",
            !string.IsNullOrWhiteSpace(Text(state,"levelUniqueId"))&&Number(state,"levelElementId").GetValueOrDefault(-1)>=0,
            Number(state,"levelElevationFeet")??double.NaN,SavedPoint(state,"rodEndFeet").Z)&&
        attachment==SolidHangerAttachmentPolicy.LevelExtendedStatus(Text(state,"levelName"));
    /// <summary>
    /// Decides whether a report field may be taken from a shared parameter when the saved report
    /// lacks it.
    /// </summary>
    private static bool NeedsLegacyFallback(string name,JObject state,JObject rodData)
    {
        // These three fields are never read from parameters.
        if(name=="FF_NominalSize"||name=="FF_SpringLoadStatus"||name=="FF_AnchorSelectionStatus") return false;
        if(name=="FF_RodData") return rodData is null;
        // A segments array in rodData already carries the lengths and diameters, so the per-rod
        // legacy fields are skipped.
        if(rodData?["segments"] is JArray&&
           (name=="FF_LowerRodLength"||name=="FF_UpperRodLength"||
            name=="FF_LowerRodDiameter"||name=="FF_UpperRodDiameter"||
            name=="FentaRel_RodDiameter"))return false;
        // The state's anchor record takes precedence over the one in rodData.
        var anchor=state["anchor"] as JObject??rodData?["anchor"] as JObject;
        if(anchor is not null)
        {
            // With an anchor record, quantity never comes from parameters. The other anchor fields
            // fall back only when the record lacks them; for example, a blank manufacturer still
            // allows FF_AnchorManufacturer.
            if(name=="FF_AnchorQuantity") return false;
            if(name=="FF_AnchorManufacturer"&&!string.IsNullOrWhiteSpace(Text(anchor,"manufacturer"))) return false;
            if(name=="FF_AnchorModel"&&!string.IsNullOrWhiteSpace(Text(anchor,"model"))) return false;
            if(name=="FF_AnchorRodDiameter"&&Number(anchor,"rodDiameterInches")>0) return false;
        }
        return true;
    }
    /// <summary>
    /// Accepts only JSON integer or float tokens, so a string such as "2" yields null. NaN and
    /// infinity also become null, which lets callers' ?? defaults apply.
    /// </summary>
    private static double? Number(JObject data,string key)
    {
        var token=data?[key];
        if(token is null||token.Type!=JTokenType.Integer&&token.Type!=JTokenType.Float) return null;
        double value=(double)token;
        return double.IsNaN(value)||double.IsInfinity(value)?null:value;
    }
    /// <summary>
    /// A boolean token is used directly; otherwise the result is true only for the number exactly
    /// 1. Missing, string or other numeric values give false.
    /// </summary>
    private static bool Flag(JObject data,string key)
    {
        var token=data?[key];
        return token is not null&&token.Type==JTokenType.Boolean ? (bool)token : Number(data,key)==1;
    }
    /// <summary>
    /// Stricter than Flag. A non-boolean value must be the number 0 or 1, so a missing value or a 2
    /// throws instead of defaulting to false.
    /// </summary>
    private static bool ReportFlag(JObject data,string key)
    {
        var token=data?[key];
        if(token?.Type==JTokenType.Boolean) return (bool)token;
        var value=Number(data,key);
        Need(value==0||value==1,"The hanger's shield or spring selection is unavailable.");
        return value==1;
    }
    /// <summary>
    /// Rounds to six decimals with midpoints away from zero, so 0.0000005 becomes 0.000001.
    /// </summary>
    private static double Rounded(double value)=>Math.Round(value,6,MidpointRounding.AwayFromZero);
    /// <summary>
    /// Uses invariant culture and drops trailing zeros, so 0.5 gives "0.5 in" and 2 gives "2 in".
    /// </summary>
    private static string Size(double value)=>value.ToString("0.######",CultureInfo.InvariantCulture)+" in";
    private static void Need(bool valid,string message) { if(!valid) throw new TakeoffValidationException(message); }
    /// <summary>
    /// Requires exactly three finite numeric entries. For example, [1,2] or ["1",2,3] throws rather
    /// than yielding a point.
    /// </summary>
    private static XYZ SavedPoint(JObject state,string name)
    {
        var array=state[name] as JArray;
        Need(array is not null&&array.Count==3&&array.All(v=>v.Type==JTokenType.Float||v.Type==JTokenType.Integer),
            "The hanger's saved placement cannot be verified. Refresh it before creating the takeoff.");
        var values=array.Values<double>().ToArray();
        Need(values.All(v=>!double.IsNaN(v)&&!double.IsInfinity(v)),"The hanger's saved placement is invalid.");
        return new XYZ(values[0],values[1],values[2]);
    }
    /// <summary>
    /// Runs its checks in order: queued refresh, host present, straight host, station, pipe center
    /// and tangent, pose, size and insulation, then attachment by mode. The first failing check
    /// throws. The tolerance is 0.00001 in feet for points and in inches for sizes.
    /// </summary>
    private static void VerifyFreshness(Document document,DirectShape shape,string hostUniqueId,JObject state)
    {
        // A queued refresh means the saved state is about to change, so the hanger is deferred
        // rather than priced.
        Need(!SolidHangerUpdater.IsQueued(document,shape.UniqueId),
            "The hanger is waiting for its pipe or structure refresh. Retry after the update finishes.");
        var host=document.GetElement(hostUniqueId);
        Need(host is not null,"The hanger's pipe is missing. Review it before creating the takeoff.");
        // Only a LocationCurve whose curve is a Line qualifies; arcs and point-located elements
        // fail.
        Need(host!.Location is LocationCurve { Curve: Line },"The hanger's pipe is no longer a verified straight host.");
        var line=(Line)((LocationCurve)host.Location!).Curve;
        // A missing station becomes -1 and so fails the range check.
        double station=Number(state,"stationNormalized")??-1;
        Need(station>=0&&station<=1,"The hanger's saved station is unavailable.");
        // With normalized evaluation, a station of 0.5 is the line's midpoint. Both that point and
        // the line direction must match the saved values within 0.00001.
        Need(line.Evaluate(station,true).DistanceTo(SavedPoint(state,"pipeCenterFeet"))<0.00001&&
             line.Direction.DistanceTo(SavedPoint(state,"tangentFeet"))<0.00001,
            "The pipe changed after the hanger was measured. Refresh the hanger before creating the takeoff.");
        Need(!SolidCatalogHangerService.PoseChanged(shape,state),
            "The hanger moved after it was measured. Refresh it before creating the takeoff.");
        double nominal,outside,insulationInches;
        // Fabrication parts are sized through the fabrication reader, and other hosts through the
        // generic readers. Both insulation values are scaled by 12 to compare with the saved inch
        // value; for example, 0.125 becomes 1.5.
        if(host is FabricationPart part)
        {
            var size=SolidHangerHost.ReadFabrication(part);
            nominal=size.NominalInches;
            outside=size.OutsideDiameterInches;
            insulationInches=size.InsulationThicknessFeet*12.0;
        }
        else
        {
            nominal=SolidHangerHost.NominalInches(host);
            outside=SolidCatalogHangerService.OutsideDiameterInches(host);
            insulationInches=TrapezeInsulation.Thickness(host)*12.0;
        }
        // A missing saved value becomes -1, which fails against any real size or a zero insulation
        // thickness.
        Need(Math.Abs(nominal-(Number(state,"nominalSizeInches")??-1))<0.00001&&
             Math.Abs(outside-(Number(state,"pipeOutsideDiameterInches")??-1))<0.00001&&
             Math.Abs(insulationInches-(Number(state,"insulationThicknessInches")??-1))<0.00001,
            "The pipe size or insulation changed after the hanger was measured. Refresh it before creating the takeoff.");
        string structureUniqueId=Text(state,"structureUniqueId");
        string linkUniqueId=Text(state,"linkUniqueId");
        // Level-extended hangers are checked against their level record and the level's current
        // elevation; no structure element is looked up.
        if(Text(state,"attachmentMode")=="level-extended")
        {
            Need(ValidLevelRecord(state,Text(state["report"] as JObject,"FF_AttachmentStatus")),
                "The hanger's level record is inconsistent. Refresh it before creating the takeoff.");
            Need(document.GetElement(Text(state,"levelUniqueId")) is Level level&&
                 Math.Abs(level.ProjectElevation-SavedPoint(state,"rodEndFeet").Z)<0.00001,
                "The hanger's level moved or was removed after the rod was measured. Refresh it before creating the takeoff.");
            return;
        }
        // Configured-length hangers involve no element lookups; only the record's consistency and
        // the exact status text are checked.
        if(Text(state,"attachmentMode")=="configured-length")
        {
            bool hasStructure=!string.IsNullOrWhiteSpace(structureUniqueId)||!string.IsNullOrWhiteSpace(linkUniqueId)||
                !string.IsNullOrWhiteSpace(Text(state,"structureReference"))||Number(state,"structureElementId").GetValueOrDefault(-1)>=0||
                Number(state,"linkElementId").GetValueOrDefault(-1)>=0;
            bool hasAnchor=state["anchor"] is JObject||!string.IsNullOrWhiteSpace(Text(state,"anchorType"))&&Text(state,"anchorType")!="none";
            Need(SolidHangerAttachmentPolicy.ValidConfiguredRecord(Text(state,"attachmentMode"),hasStructure,hasAnchor,
                    Number(state,"configuredRodLengthFeet")??-1,Number(state,"totalRodLengthFeet")??-1),
                "The unattached hanger's configured rod record is inconsistent. Refresh it before creating the takeoff.");
            Need(Text(state["report"] as JObject,"FF_AttachmentStatus")=="Unattached - configured rod length",
                "The unattached hanger's attachment status is inconsistent.");
            return;
        }
        // Any other mode counts as structural. When a link id is present, the structure is looked
        // up in that link's document, and an unloaded link leaves owner null, which fails the
        // check.
        Need(!string.IsNullOrWhiteSpace(structureUniqueId),"The hanger's structural attachment is unavailable.");
        var owner=string.IsNullOrWhiteSpace(linkUniqueId) ? document : (document.GetElement(linkUniqueId) as RevitLinkInstance)?.GetLinkDocument();
        Need(owner?.GetElement(structureUniqueId) is not null,
            "The hanger's structural attachment is missing or its link is unloaded. Review it before creating the takeoff.");
    }

    /// <summary>
    /// Accepts records shaped like those Build produces. The issues array is cloned so the caller's
    /// array is not modified, and ownedCount, when given, replaces the count of records as
    /// hangerCount.
    /// </summary>
    internal static JObject Summarize(IEnumerable<JObject> records,JArray issues=null,int? ownedCount=null)
    {
        var rows=new JArray();
        issues=issues is null ? new JArray() : (JArray)issues.DeepClone();
        int attempted=0;
        foreach(var record in records ?? Enumerable.Empty<JObject>())
        {
            attempted++;
            string mark=Text(record,"mark");
            if(string.IsNullOrWhiteSpace(mark)) mark="Unmarked hanger";
            // Row's own validation failures derive from InvalidOperationException, so their
            // messages are kept; other exceptions get a generic reason.
            try { rows.Add(Row(record,mark)); }
            catch(InvalidOperationException ex) { issues.Add(new JObject{["mark"]=mark,["reason"]=ex.Message}); }
            catch(Exception) { issues.Add(new JObject{["mark"]=mark,["reason"]="The saved hanger report is malformed. Review this hanger before purchasing."}); }
        }
        var parts=new List<JObject>();
        var rodCuts=new List<JObject>();
        // Expands each row into purchasing components and rod cuts, each carrying the row's hanger
        // quantity and review state.
        foreach(var r in rows.OfType<JObject>())
        {
            var reasons=(JArray)r["reviewReasons"]!;
            bool review=(bool)r["reviewRequired"]!;
            int quantity=(int)r["quantity"]!;
            string pipe=Size((double)r["pipeSizeInches"]!);
            AddComponent(parts,"Hanger",(string)r["manufacturer"],(string)r["model"],"Clevis hanger",pipe,quantity,review,reasons);
            // Shields are always flagged for review. The size text uses the effective outside
            // diameter only when it is positive.
            if((bool)r["shield"]!) AddComponent(parts,"Shield","","","Insulation shield; confirm approved size and product",(double)r["effectiveOutsideDiameterInches"]!>0?"Fits "+Size((double)r["effectiveOutsideDiameterInches"]!)+" outside diameter":"Fit requires confirmation",quantity,true,new JArray("The report does not contain an approved shield purchasing model or code."));
            // Spring isolators are always flagged for review. A manufacturer is filled in only for
            // one specific frame value and left blank otherwise.
            if((bool)r["springIsolated"]!) AddComponent(parts,"Spring isolator",(string)r["isolatorFrame"]=="30N-B"?"Mason Industries":"",(string)r["isolatorFrame"],"Spring isolator; load and deflection selection required","",quantity,true,new JArray("Confirm the approved spring load, deflection and product before purchasing."));
            var anchor=(JObject)r["anchor"]!;
            // Insert count per hanger is multiplied by the hanger quantity; for example, 1 insert
            // × quantity 4 gives 4.
            if((int)anchor["quantity"]!>0) AddComponent(parts,"Deck insert",(string)anchor["manufacturer"],(string)anchor["model"],
                string.IsNullOrWhiteSpace((string)anchor["productCode"])?"Deck insert; confirm approved product":(string)anchor["productCode"],
                Size((double)anchor["rodDiameterInches"]!),(int)anchor["quantity"]!*quantity,true,new JArray("Confirm the approved insert and deck conditions before purchasing."));
            // Each rod segment becomes a cut line with the hanger's quantity and its own copy of
            // the review reasons.
            foreach(var s in ((JArray)r["rodSegments"]!).OfType<JObject>()) rodCuts.Add(new JObject
            {
                ["diameterInches"]=s["diameterInches"],["lengthInches"]=s["lengthInches"],
                ["quantity"]=quantity,["reviewRequired"]=review,["reviewReasons"]=((JArray)reasons).DeepClone()
            });
        }
        // Groups components by ComponentKey, sorts the groups ordinally and sums their quantities.
        // For example, two hanger entries with the same key and quantities 3 and 2 become one
        // entry of 5, with the remaining fields taken from the first.
        var purchasing=new JArray(parts.GroupBy(ComponentKey,StringComparer.Ordinal).OrderBy(group=>group.Key,StringComparer.Ordinal).Select(group=>
        {
            var item=(JObject)group.First().DeepClone();
            item["quantity"]=group.Sum(x=>(int)x["quantity"]!);return item;
        }));
        // Cuts merge by diameter, length and review flag. The round-trip "R" format means only
        // identical doubles share a group. Reasons are not part of the key, so merged cuts take
        // the distinct union of their reasons. Groups are ordered by diameter, then length.
        var cuts=new JArray(rodCuts.GroupBy(c=>string.Join("|",((double)c["diameterInches"]!).ToString("R",CultureInfo.InvariantCulture),((double)c["lengthInches"]!).ToString("R",CultureInfo.InvariantCulture),(bool)c["reviewRequired"]!)).OrderBy(g=>(double)g.First()["diameterInches"]!).ThenBy(g=>(double)g.First()["lengthInches"]!).Select(group=>
        {
            var item=(JObject)group.First().DeepClone();int q=group.Sum(c=>(int)c["quantity"]!);item["quantity"]=q;
            // totalLengthFeet is lengthInches × quantity / 12, rounded; for example, 18 in × 4
            // gives 6 ft.
            item["totalLengthFeet"]=Rounded((double)item["lengthInches"]!*q/12.0);item["reviewReasons"]=new JArray(group.SelectMany(c=>((JArray)c["reviewReasons"]!).Values<string>()).Distinct(StringComparer.Ordinal));return item;
        }));
        // complete is true only when no issues exist, including those passed in from Build.
        return new JObject
        {
            ["schema"]="fentarel.hanger-takeoff/1",["complete"]=issues.Count==0,
            ["hangerCount"]=ownedCount ?? attempted,
            ["reportedHangerCount"]=rows.Count,
            ["reviewRequiredCount"]=rows.OfType<JObject>().Count(r=>(bool)r["reviewRequired"]!),
            ["rows"]=rows,["purchasing"]=purchasing,["rodCuts"]=cuts,["issues"]=issues
        };
    }

    /// <summary>
    /// Validates one record and builds its row, collecting review reasons along the way. Any reason
    /// makes the row not orderable.
    /// </summary>
    private static JObject Row(JObject record,string mark)
    {
        var report=record["report"] as JObject;
        var state=record["state"] as JObject;
        Need(report is not null&&state is not null,"The hanger's saved report is incomplete.");
        string manufacturer=Text(report,"FF_Manufacturer");
        string model=Text(report,"FF_Model");
        Need(!string.IsNullOrWhiteSpace(manufacturer)&&!string.IsNullOrWhiteSpace(model),"The hanger manufacturer or model is missing.");
        // The nominal size comes from state, else from rodData; if neither is present it becomes
        // -1 and fails.
        double nominal=Number(state,"nominalSizeInches")??Number(record["rodData"] as JObject,"nominalSizeInches")??-1;
        Need(nominal>0,"The hanger's pipe size is unavailable.");
        // A missing quantity defaults to 1. The value must be a positive whole number within int
        // range, so 2.5 or 0 fails.
        double quantityValue=Number(report,"FF_Quantity")??1;
        Need(quantityValue>0&&quantityValue==Math.Floor(quantityValue)&&quantityValue<=int.MaxValue,"The hanger quantity is invalid.");
        int quantity=(int)quantityValue;
        bool shield=ReportFlag(report,"FF_Shield");
        bool spring=ReportFlag(report,"FF_SpringIsolated");
        // Builds the support text; for example, a shield and a spring give "Clevis with shield and
        // spring", and a spring alone gives "Clevis and spring".
        string support=Text(report,"FF_SupportType");
        if(string.IsNullOrWhiteSpace(support)) support="Clevis";
        if(shield) support+=" with shield";
        if(spring) support+=" and spring";
        var reasons=new JArray();
        // Automatically fitted geometry or the FentaRel placeholder manufacturer always needs
        // review, because it has no purchasing SKU.
        if(Flag(state,"autoFit")||manufacturer.Equals("FentaRel",StringComparison.OrdinalIgnoreCase))
            reasons.Add("Adaptive coordination geometry has no verified hanger purchasing SKU.");
        if(spring) reasons.Add("Confirm the approved spring load, deflection and product before purchasing.");
        string attachment=Text(report,"FF_AttachmentStatus");
        // Only these two exact status strings count as structural attachment.
        bool structural=attachment=="Attached to local structure"||attachment=="Attached to linked structure";
        bool unattached=Text(state,"attachmentMode")=="configured-length";
        if(unattached)
        {
            bool hasStructure=!string.IsNullOrWhiteSpace(Text(state,"structureUniqueId"))||
                !string.IsNullOrWhiteSpace(Text(state,"linkUniqueId"))||
                !string.IsNullOrWhiteSpace(Text(state,"structureReference"))||
                Number(state,"structureElementId").GetValueOrDefault(-1)>=0||
                Number(state,"linkElementId").GetValueOrDefault(-1)>=0;
            // For this check, a nonzero legacy FF_AnchorQuantity also counts as an anchor, which
            // the configured-length policy can then reject.
            bool hasAnchor=state["anchor"] is JObject||!string.IsNullOrWhiteSpace(Text(state,"anchorType"))&&
                Text(state,"anchorType")!="none"||Number(report,"FF_AnchorQuantity").GetValueOrDefault()!=0;
            Need(SolidHangerAttachmentPolicy.ValidConfiguredRecord(Text(state,"attachmentMode"),hasStructure,hasAnchor,
                    Number(state,"configuredRodLengthFeet")??-1,Number(state,"totalRodLengthFeet")??-1)&&
                attachment=="Unattached - configured rod length","The unattached hanger contains inconsistent attachment or rod information.");
        }
        bool levelExtended=Text(state,"attachmentMode")=="level-extended";
        if(levelExtended)
        {
            // A level-extended hanger must also have no inserts, with a missing quantity treated
            // as zero.
            Need(ValidLevelRecord(state,attachment)&&Number(report,"FF_AnchorQuantity").GetValueOrDefault()==0,
                "The level-extended hanger contains inconsistent attachment or rod information.");
        }
        // Every non-structural hanger gets one reason, and its wording depends on the attachment
        // mode.
        if(!structural) reasons.Add(unattached
            ? "Unattached support: rods use the configured length. Confirm the structural attachment and final cuts before installation."
            : levelExtended
                ? "The rod runs to the level above. Confirm the structural attachment before installation."
                : "The structure attachment requires review.");
        string levelIssue=Text(state,"levelIssue");
        // The saved level issue is reported only for unattached hangers.
        if(unattached&&!string.IsNullOrWhiteSpace(levelIssue)) reasons.Add(levelIssue);
        // The status is kept for structural and level-extended hangers and replaced with a
        // normalized text for all others.
        attachment=structural||levelExtended ? attachment : unattached ? "Unattached - configured rod length" :
            (string.IsNullOrWhiteSpace(attachment) ? "Attachment status unavailable" : "Needs review");
        var rodData=record["rodData"] as JObject;
        var segments=new JArray();
        // Segments from rodData take precedence. Lengths and diameters are in feet and are
        // converted to inches; zero-length segments are dropped, but negative lengths and
        // non-positive diameters fail.
        var rodArray=rodData?["segments"] as JArray;
        if(rodArray is not null)
        {
            foreach(var segment in rodArray.OfType<JObject>())
            {
                double length=Number(segment,"lengthFeet")??-1;
                double diameter=Number(segment,"diameterFeet")??-1;
                Need(length>=0&&diameter>0,"A rod segment has invalid length or diameter.");
                if(length>0) segments.Add(new JObject{["role"]=Text(segment,"role"),["diameterInches"]=Rounded(diameter*12),["lengthInches"]=Rounded(length*12)});
            }
            // Non-object entries are skipped by the loop above but fail this count check.
            Need(rodArray.Count==rodArray.OfType<JObject>().Count(),"A rod segment record is malformed.");
        }
        else
        {
            // Legacy rod fields are read as feet and scaled by 12. A length without a diameter
            // fails, while an absent length is skipped.
            foreach(string role in new[]{"Lower","Upper"})
            {
                double length=Number(report,"FF_"+role+"RodLength")??0;
                double diameter=Number(report,"FF_"+role+"RodDiameter")??0;
                if(length>0)
                {
                    Need(diameter>0,"A saved rod segment is missing its diameter.");
                    segments.Add(new JObject{["role"]=role.ToLowerInvariant(),["diameterInches"]=Rounded(diameter*12),["lengthInches"]=Rounded(length*12)});
                }
            }
            // A single lower rod is synthesized only for non-spring hangers; a spring hanger with
            // no segments fails at the check below.
            if(segments.Count==0&&!spring)
            {
                double total=Number(state,"totalRodLengthFeet")??-1;
                // The requested diameter is already in inches, while the legacy
                // FentaRel_RodDiameter is in feet and is scaled by 12.
                double diameter=Number(state,"requestedRodDiameterInches")??0;
                if(diameter<=0) diameter=(Number(report,"FentaRel_RodDiameter")??0)*12;
                Need(total>0&&diameter>0,"The hanger's rod cut length or diameter is unavailable.");
                segments.Add(new JObject{["role"]="lower",["diameterInches"]=Rounded(diameter),["lengthInches"]=Rounded(total*12)});
            }
        }
        Need(segments.Count>0,"The hanger's individual rod cut lengths are unavailable.");
        // Sums the segment lengths in feet and compares them with totalRodLengthFeet, else
        // modelLengthInches / 12, else the sum itself, in which case the check always passes. For
        // example, 30 in + 6 in gives 3 ft, which must match a saved 3.0.
        double summed=segments.OfType<JObject>().Sum(s=>(double)s["lengthInches"]!)/12.0;
        double expected=Number(state,"totalRodLengthFeet")??(Number(rodData,"modelLengthInches")/12.0) ?? summed;
        Need(Math.Abs(summed-expected)<0.00001,"The rod segment lengths do not match the saved total. Review the rod cut list.");
        // Any anchorType other than blank or "none" requires a saved anchor record.
        var selectedToken=state["anchor"] as JObject ?? rodData?["anchor"] as JObject;
        Need(selectedToken is not null||string.IsNullOrWhiteSpace(Text(state,"anchorType"))||Text(state,"anchorType")=="none",
            "The selected insert's saved purchasing record is unavailable.");
        // A saved anchor record means exactly one insert; otherwise the legacy quantity is used
        // and must be 0 or 1.
        double quantityE=selectedToken is not null ? 1 : Number(report,"FF_AnchorQuantity") ?? 0;
        Need(quantityE==Math.Floor(quantityE)&&quantityE>=0&&quantityE<=1,"The hanger's insert quantity is invalid.");
        int anchorQuantity=(int)quantityE;
        var anchor=new JObject
        {
            ["manufacturer"]=Text(selectedToken,"manufacturer"),["model"]=Text(selectedToken,"model"),
            ["productCode"]=Text(selectedToken,"productCode"),["quantity"]=anchorQuantity,
            ["rodDiameterInches"]=Number(selectedToken,"rodDiameterInches")??((Number(report,"FF_AnchorRodDiameter")??0)*12),
            ["selectionStatus"]=Text(selectedToken,"selectionStatus")
        };
        if(anchorQuantity>0)
        {
            // Blank manufacturer and model are filled from the legacy report fields, and the
            // result must include a positive rod diameter.
            if(string.IsNullOrWhiteSpace((string)anchor["manufacturer"])) anchor["manufacturer"]=Text(report,"FF_AnchorManufacturer");
            if(string.IsNullOrWhiteSpace((string)anchor["model"])) anchor["model"]=Text(report,"FF_AnchorModel");
            Need(!string.IsNullOrWhiteSpace((string)anchor["manufacturer"])&&!string.IsNullOrWhiteSpace((string)anchor["model"])&&(double)anchor["rodDiameterInches"]!>0,
                "The hanger's insert purchasing information is incomplete.");
            reasons.Add("Confirm the approved insert and deck conditions before purchasing.");
            // selectionStatus is "" when no record exists, so this cast never sees null. The
            // phrase match adds a cutting reminder.
            if(((string)anchor["selectionStatus"]!).IndexOf("internal insertion",StringComparison.OrdinalIgnoreCase)>=0)
                reasons.Add("Rod cut lengths exclude the approved internal insertion allowance; add it before cutting.");
        }
        if(shield) reasons.Add("Confirm the approved shield purchasing model and insulation fit.");
        // review and orderable are always complements of each other.
        bool review=reasons.Count>0;
        return new JObject
        {
            ["mark"]=mark,["supportStyle"]=support,["manufacturer"]=manufacturer,["model"]=model,["pipeSizeInches"]=nominal,
            ["shield"]=shield,["springIsolated"]=spring,["quantity"]=quantity,
            ["pipeOutsideDiameterInches"]=Number(state,"pipeOutsideDiameterInches")??Number(rodData,"pipeOutsideDiameterInches")??0,
            ["insulationThicknessInches"]=Number(state,"insulationThicknessInches")??Number(rodData,"insulationThicknessInches")??0,
            ["effectiveOutsideDiameterInches"]=Number(state,"effectiveOutsideDiameterInches")??Number(rodData,"effectiveOutsideDiameterInches")??0,
            ["rodDiameterInches"]=segments[0]!["diameterInches"],
            ["totalRodLengthFeet"]=Rounded(summed),["attachmentStatus"]=attachment,["reviewRequired"]=review,["reviewReasons"]=reasons,
            ["orderable"]=!review,["rodSegments"]=segments,["anchor"]=anchor,["isolatorFrame"]=Text(report,"FF_IsolatorFrame")
        };
    }

    /// <summary>
    /// Null manufacturer, model and description become "". The reasons are cloned so grouped
    /// entries never share one array.
    /// </summary>
    private static void AddComponent(List<JObject> target,string component,string manufacturer,string model,string description,string size,int quantity,bool review,JArray reasons)
    {
        target.Add(new JObject{["component"]=component,["manufacturer"]=manufacturer??"",["model"]=model??"",["description"]=description??"",
            ["size"]=size,["quantity"]=quantity,["unit"]="ea",["reviewRequired"]=review,["reviewReasons"]=((JArray)reasons.DeepClone())});
    }

    /// <summary>
    /// Serializes the listed fields compactly so that entries differing only in quantity share a
    /// key. Reasons are compared in order.
    /// </summary>
    private static string ComponentKey(JObject item)=>string.Join("|",new[]{"component","manufacturer","model","description","size","reviewRequired","reviewReasons"}
        .Select(key=>item[key]?.ToString(Formatting.None) ?? ""));

    /// <summary>
    /// Lets Build tell expected validation failures apart from unexpected ones, while Summarize
    /// catches it through its InvalidOperationException base.
    /// </summary>
    private sealed class TakeoffValidationException : InvalidOperationException
    {
        internal TakeoffValidationException(string message) : base(message) { }
    }
}
