/*
 * Finds where a straight pipe passes fully through structural footing geometry, sizes a round
 * sleeve for it, and builds that sleeve as a DirectShape. TryFootingPipeAxis and FootingDiameter
 * give the pipe's axis and the sleeve bore. MeasureFootingCrossings turns the axis into
 * candidates, using FootingInteriorAroundAxis to reject edge grazes. A candidate is checked
 * against existing sleeves with FootingDuplicate, or built by CreateFootingSleeve through
 * BuildFootingRing. The last helpers read and write sleeve state in Revit extensible storage and
 * read parameters. Failures in sizing, measuring or storing throw InvalidOperationException rather
 * than falling back to an approximate sleeve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Sleeves;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>
        /// Accepts a Pipe with a straight line location, or a straight fabrication pipework part
        /// with two round End connectors of equal radius. Those connectors must point along the
        /// segment and face opposite ways. Segments no longer than twice FootingTolerance are
        /// rejected. The endpoints are then ordered so the first non-zero direction component (X,
        /// else Y, else Z) is positive. For example, direction (-1,0,0) swaps start and end, so
        /// both drawing directions give the same axis. Any exception yields false with null points.
        /// </summary>
        static bool TryFootingPipeAxis(Element pipe, out XYZ start, out XYZ end)
        { start = end = null; try { if (pipe is Pipe p && p.Location is LocationCurve lp && lp.Curve is Line l) { start=l.GetEndPoint(0);end=l.GetEndPoint(1); } else if (pipe is FabricationPart f && f.Category?.Id.Value==(long)BuiltInCategory.OST_FabricationPipework && f.IsAStraight() && !f.IsAHanger() && !f.IsATap() && f.ItemCustomId!=2522 && !FabTagSelectionPlanner.IsObviousPipeNonRunIdentity(new[]{f.Name,f.Document.GetElement(f.GetTypeId())?.Name})) { var c=f.ConnectorManager.Connectors.Cast<Connector>().Where(x=>x.ConnectorType==ConnectorType.End).ToList(); if(c.Count!=2||c.Any(x=>x.Shape!=ConnectorProfileType.Round)||Math.Abs(c[0].Radius-c[1].Radius)>1e-6)return false;start=c[0].Origin;end=c[1].Origin;XYZ f0=(end-start).Normalize();if(Math.Abs(f0.DotProduct(c[0].CoordinateSystem.BasisZ))<.9999||Math.Abs(f0.DotProduct(c[1].CoordinateSystem.BasisZ))<.9999||c[0].CoordinateSystem.BasisZ.DotProduct(c[1].CoordinateSystem.BasisZ)>-.9999)return false; } else return false; if(start==null||end==null||start.DistanceTo(end)<=FootingTolerance*2)return false;XYZ c0=(end-start).Normalize();double v=Math.Abs(c0.X)>1e-8?c0.X:Math.Abs(c0.Y)>1e-8?c0.Y:c0.Z;if(v<0){var t=start;start=end;end=t;}return true; } catch { start=end=null;return false; } }
        double FootingDiameter(Element pipe)
        {
            // Outside diameter comes from the pipe parameter, or for fabrication parts from
            // "Outside Diameter", then twice a shared round connector radius; values are in feet.
            double od=0; if(pipe is Pipe p){var x=p.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);if(x?.StorageType==StorageType.Double)od=x.AsDouble();}
            else if(pipe is FabricationPart f){var x=FFParamCompat.GetFF(pipe,"Outside Diameter");if(x?.StorageType==StorageType.Double)od=x.AsDouble();if(!FootingSleevePolicy.IsFinitePositive(od)){var c=f.ConnectorManager.Connectors.Cast<Connector>().Where(v=>v.ConnectorType==ConnectorType.End).ToList();if(c.Count==2&&c.All(v=>v.Shape==ConnectorProfileType.Round&&FootingSleevePolicy.IsFinitePositive(v.Radius))&&Math.Abs(c[0].Radius-c[1].Radius)<1e-6)od=2*c[0].Radius;}}
            if(!FootingSleevePolicy.IsFinitePositive(od))throw new InvalidOperationException("Pipe outside diameter is unavailable.");
            // Clearance choice depends on insulation: any thickness above 1e-6 uses the insulated
            // setting, otherwise the uninsulated one.
            TryGetInsulationThickness(pipe,out var ins);double clear=ins>1e-6?_settings.ClearanceInches:_settings.UninsulatedClearanceInches;
            if(!FootingSleevePolicy.Finite(ins)||ins<0||!FootingSleevePolicy.Finite(clear)||clear<0)throw new InvalidOperationException("Pipe insulation or sleeve clearance is invalid.");
            if(!FootingSleevePolicy.TryRequiredOuterDiameter(od,ins,clear,out double req))throw new InvalidOperationException("The physical sleeve bore clearance could not be calculated.");
            // The trade table works in inches, so insulation is passed as ins*12 and the result
            // divided by 12. The sleeve is the larger of the clearance size and the table size.
            var nom=TradeSleeveDimIn(ClassifyMepTrade(pipe),GetNominalSizeIn(pipe),ins*12,ins>1e-6);if(nom.HasValue)req=Math.Max(req,nom.Value/12);
            // Rejects a requirement whose inch value exceeds 2147483645 before it is passed to the
            // inch-based snapping step.
            if(!FootingSleevePolicy.IsFinitePositive(req)||req*12>2147483645d)throw new InvalidOperationException("The required sleeve diameter is invalid.");
            // Snapping happens in inches and the result returns to feet, the unit every caller and
            // stored parameter here uses.
            double rounded=SnapRoundSleeveInches(req*12)/12.0;
            if(!FootingSleevePolicy.IsFinitePositive(rounded))throw new InvalidOperationException("The required sleeve diameter is unavailable.");
            return rounded;
        }
        /// <summary>
        /// Returns one candidate per merged through-crossing of the sleeve envelope, which may be
        /// empty. Throws when the host has no solids or a measured length is invalid.
        /// </summary>
        List<FootingCandidate> MeasureFootingCrossings(FootingHost host,XYZ worldStart,XYZ worldEnd,double diameter)
        {
            var result=new List<FootingCandidate>();
            var solids=host.ReadSolids();if(solids.Count==0)throw new InvalidOperationException("Structural solid geometry is unavailable; no bounding-box sleeve was substituted.");
            // Host solids are in the host's own coordinates, so the pipe is moved into them.
            // Stations measured there equal world distances because the transform keeps lengths.
            var toBefore=host.ToWorld.Inverse;var a=toBefore.OfPoint(worldStart);var b=toBefore.OfPoint(worldEnd);
            var axis=(b-a).Normalize();double pipeLength=a.DistanceTo(b);
            // The helper vector switches to X for near-vertical pipes so u is never built from a
            // vector almost parallel to the axis. u, v and axis form an orthonormal frame.
            var helper=Math.Abs(axis.Z)>.9?XYZ.BasisX:XYZ.BasisZ;var u=(helper-axis*helper.DotProduct(axis)).Normalize();var v=axis.CrossProduct(u).Normalize();
            var frame=Transform.Identity;frame.Origin=a;frame.BasisX=u;frame.BasisY=v;frame.BasisZ=axis;
            var raw=new List<FootingInterval>();var ceilingRaw=new List<FootingInterval>();double radius=diameter/2;
            // A circle of the sleeve radius at the pipe start, extruded over the pipe length, is
            // the full sleeve envelope tested against each solid.
            var circle=CurveLoop.Create(new List<Curve>{Arc.Create(a,radius,0,Math.PI,u,v),Arc.Create(a,radius,Math.PI,2*Math.PI,u,v)});
            using var segment=GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>{circle},axis,pipeLength);
            using var before=Line.CreateBound(a,b);using var options=new SolidCurveIntersectionOptions{ResultType=SolidCurveIntersectionMode.CurveSegmentsInside};
            foreach(var s in solids)
            {
                using var intersection=s.IntersectWithCurve(before,options);
                // Centreline segments inside the solid become station intervals along the axis
                // measured from a, ignoring slivers of FootingTolerance or less.
                for(int i=0;i<intersection.SegmentCount;i++){using var curve=intersection.GetCurveSegment(i);double x=(curve.GetEndPoint(0)-a).DotProduct(axis),y=(curve.GetEndPoint(1)-a).DotProduct(axis);if(Math.Abs(y-x)>FootingTolerance)raw.Add(new(Math.Min(x,y),Math.Max(x,y)));}
                using var entire=BooleanOperationsUtils.ExecuteBooleanOperation(s,segment,BooleanOperationsType.Intersect);if(entire==null||entire.Volume<=1e-9)continue;
                // Each volume of the envelope-solid intersection is moved into the pipe frame,
                // where Z is the axial station. Its bounding box Z range gives the axial extent of
                // concrete touching any part of the sleeve.
                foreach(var piece in SolidUtils.SplitVolumes(entire)){using(piece){using var rel=SolidUtils.CreateTransformed(piece,frame.Inverse);var bb=rel.GetBoundingBox()??throw new InvalidOperationException("The full sleeve envelope could not be measured.");var corners=BoxCorners(bb.Min,bb.Max).Select(p=>bb.Transform.OfPoint(p)).ToList();double lo=corners.Min(p=>p.Z),hi=corners.Max(p=>p.Z);if(hi-lo>FootingTolerance)ceilingRaw.Add(new(lo,hi));}}
            }
            var merged=FootingSleevePolicy.MergeIntervals(raw,FootingTolerance);
            foreach(var ceiling in FootingSleevePolicy.MergeIntervals(ceilingRaw,FootingTolerance))
            {
                // An envelope interval is kept only if it is a through-crossing and overlaps at
                // least one centreline run. Each overlapping run must also be a through-crossing
                // with solid on all sides at its midpoint.
                if(!FootingSleevePolicy.IsThroughCrossing(ceiling,pipeLength,FootingTolerance))continue;
                var overlapping=merged.Where(run=>run.Start<=ceiling.End+FootingTolerance&&run.End>=ceiling.Start-FootingTolerance).ToList();
                if(overlapping.Count==0)continue;
                if(overlapping.Any(run=>!FootingSleevePolicy.IsThroughCrossing(run,pipeLength,FootingTolerance)))continue;
                // The side probe offset is the smaller of a tenth of the radius and
                // FootingTolerance, keeping the probes close to the centreline.
                if(overlapping.Any(run=>!FootingInteriorAroundAxis(solids,a,b,axis,u,v,(run.Start+run.End)/2,Math.Min(radius*.1,FootingTolerance))))continue;
                if(!FootingSleevePolicy.TrySleeveLength(ceiling,_settings.FootingExtensionInches,out double length))throw new InvalidOperationException("The measured sleeve length is invalid.");
                // The identity interval adds the projection of the world start onto the axis,
                // making it an absolute position along the line. For example, a start projecting
                // to 10 with runs 2 to 3.5 stores 12 to 13.5.
                var axisWorld=(worldEnd-worldStart).Normalize();var worldOriginProjection=worldStart.DotProduct(axisWorld);
                result.Add(new FootingCandidate{Host=host,Axis=axisWorld,Diameter=diameter,Length=length,Center=worldStart+axisWorld*((ceiling.Start+ceiling.End)/2),Identity=new FootingSleeveIdentity{HostUid=host.Element.UniqueId,LinkUid=host.LinkUid,Interval=new FootingInterval(worldOriginProjection+overlapping.Min(run=>run.Start),worldOriginProjection+overlapping.Max(run=>run.End))}});
            }
            return result;
        }
        /// <summary>
        /// Probes eight lines parallel to the pipe, offset toward four frame directions and four
        /// diagonals. Returns true only if every line has a solid segment strictly containing the
        /// station, with a 1e-6 margin. This rejects pipes that graze an edge or pass through an
        /// opening.
        /// </summary>
        static bool FootingInteriorAroundAxis(IList<Solid> solids,XYZ a,XYZ b,XYZ axis,XYZ u,XYZ v,double station,double offset)
        {
            foreach(XYZ direction in new[]{u,-u,v,-v,(u+v).Normalize(),(u-v).Normalize(),(-u+v).Normalize(),(-u-v).Normalize()}){
                XYZ start=a+direction*offset;
                bool covered=false;
                using(var line=Line.CreateBound(start,b+direction*offset))using(var options=new SolidCurveIntersectionOptions{ResultType=SolidCurveIntersectionMode.CurveSegmentsInside})
                    foreach(var solid in solids){
                        using var intersection=solid.IntersectWithCurve(line,options);
                        for(int i=0;i<intersection.SegmentCount;i++){using var curve=intersection.GetCurveSegment(i);double x=(curve.GetEndPoint(0)-start).DotProduct(axis),y=(curve.GetEndPoint(1)-start).DotProduct(axis);if(station>Math.Min(x,y)+1e-6&&station<Math.Max(x,y)-1e-6)covered=true;}
                        if(covered)break;
                    }
                if(!covered)return false;
            }
            return true;
        }
        /// <summary>
        /// A sleeve counts as the same only when its comments hold a parsable identity matching the
        /// candidate's penetration and an axis with a dot product above 0.9999. An axis pointing
        /// the other way gives about -1 and is not a duplicate.
        /// </summary>
        static bool FootingDuplicate(Element old,FootingCandidate candidate)
        {
            string comments=old.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            if(!FootingSleevePolicy.TryParseIdentity(comments,out var existing)||!FootingSleevePolicy.SamePenetration(existing,candidate.Identity,FootingTolerance))return false;
            var axis=TryParseAxisSegment(comments);return axis!=null&&axis.DotProduct(candidate.Axis)>.9999;
        }
        DirectShape CreateFootingSleeve(Element pipe,FootingCandidate candidate)
        {
            var sleeve=CreateSleeveDirectShape(pipe);
            // Each required value is written, then read back and compared within 1e-7. A missing,
            // read-only, non-double or unstored parameter aborts creation.
            void Required(string name,double value){var p=sleeve==null?null:FFParamCompat.GetFF(sleeve,name);if(p==null||p.IsReadOnly||p.StorageType!=StorageType.Double||!FootingSleevePolicy.Finite(value))throw new InvalidOperationException("Revit could not store "+name+".");p.Set(value);double stored=p.AsDouble();if(!FootingSleevePolicy.Finite(stored)||Math.Abs(stored-value)>1e-7)throw new InvalidOperationException("Revit could not store "+name+".");}
            if(sleeve==null)throw new InvalidOperationException("Revit could not create the footing sleeve.");
            // The ring geometry is set before parameters so a failed or empty solid aborts
            // creation before any data is written.
            using(var geometry=BuildFootingRing(candidate.Center,candidate.Axis,candidate.Diameter,candidate.Length)){if(geometry==null||geometry.Volume<=1e-9)throw new InvalidOperationException("Revit could not form the footing sleeve geometry.");sleeve.SetShape(new List<GeometryObject>{geometry});}
            // Width and height are set to zero because this sleeve is round; diameter and length
            // carry its size.
            Required("FF_SleeveDiameter",candidate.Diameter);Required("FF_SleeveLength",candidate.Length);Required("FF_SleeveWidth",0);Required("FF_SleeveHeight",0);
            var level=ResolveBestLevel(pipe,candidate.Center.Z,false);
            // Elevations are relative to the resolved level's project elevation, or to zero when
            // no level is found. Bottom elevation is the centreline minus half the sleeve
            // diameter.
            double centerline=candidate.Center.Z-(level?.ProjectElevation??0);
            SetParam(sleeve,"FF_CenterlineElev",centerline);SetParam(sleeve,"FF_BottomElev",centerline-candidate.Diameter/2);
            // The tag holds two lines: the diameter size, then "CL+ " and the centreline formatted
            // in the document's length units.
            string tag="Ø"+FormatTagSizeIn(candidate.Diameter*12,false)+"\nCL+ "+Autodesk.Revit.DB.UnitFormatUtils.Format(_doc.GetUnits(),SpecTypeId.Length,centerline,false);
            SetTextParam(sleeve,"FF_TagText",tag);SetTextParam(sleeve,"FF_WallMaterial",IsConcreteFraming(candidate.Host.Element)?"Concrete":FootingMaterial(candidate.Host.Element));
            SetTextParam(sleeve,"FF_System",GetHostSystemName(pipe));SetTextParam(sleeve,"FF_SystemRating",GetHostSystemName(pipe));
            var identity=candidate.Identity;
            // Tracking text is written to Comments, read back and compared exactly. Set replaces
            // the whole comment, so the axis segment is added afterward and then checked by
            // parsing it back.
            string ordered=FootingSleevePolicy.BuildTrackingComments(identity.ParentUid,identity.HostUid,identity.LinkUid,identity.Interval.Start,identity.Interval.End);
            var comments=sleeve.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);if(comments==null||comments.IsReadOnly||!comments.Set(ordered)||comments.AsString()!=ordered)throw new InvalidOperationException("Revit could not store footing sleeve ownership.");
            UpsertAxisSegment(sleeve,candidate.Axis);
            if(TryParseAxisSegment(comments.AsString())==null)throw new InvalidOperationException("Revit could not store the footing sleeve axis.");
            sleeve.SetName("FentaRel Footing Sleeve "+FormatTagSizeIn(candidate.Diameter*12,false));
            TypePlacedFootingSleeve(sleeve,pipe,candidate.Center,candidate.Axis,candidate.Length);
            return sleeve;
        }
        static Solid BuildFootingRing(XYZ center,XYZ axis,double diameter,double length)
        {
            // The extrusion starts half a length behind the centre so the ring is centred on the
            // candidate centre.
            var helper=Math.Abs(axis.Z)>.9?XYZ.BasisX:XYZ.BasisZ;var u=(helper-axis*helper.DotProduct(axis)).Normalize();var v=axis.CrossProduct(u).Normalize();var start=center-axis*(length/2);
            CurveLoop Circle(double r)=>CurveLoop.Create(new List<Curve>{Arc.Create(start,r,0,Math.PI,u,v),Arc.Create(start,r,Math.PI,2*Math.PI,u,v)});
            // Two loops give an annulus. The inner radius is the outer radius reduced by
            // DamperExtraClearance, and a bore of 1e-6 or less throws.
            double outer=diameter/2,inner=outer-DamperExtraClearance;if(inner<=1e-6)throw new InvalidOperationException("The selected sleeve has no usable bore.");
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>{Circle(outer),Circle(inner)},axis,length);
        }
        static string FootingMaterial(Element host)
        {
            // Floors use their detected material. Family instances report Concrete for cast or
            // precast structural material; read errors are ignored. Anything else is "Unknown".
            if(host is Floor floor)return MaterialDisplayLabel(DetectFloorMaterial(floor));
            if(host is FamilyInstance fi)try{if(fi.StructuralMaterialType==StructuralMaterialType.Concrete||fi.StructuralMaterialType==StructuralMaterialType.PrecastConcrete)return "Concrete";}catch{}
            return "Unknown";
        }
        /// <summary>
        /// Returns null when the schema is not registered, the element is null or invalid, the
        /// element has no entity for the schema, or any read throws.
        /// </summary>
        static string ReadState(Element e,Guid schemaId){try{var s=Schema.Lookup(schemaId);if(s==null||e==null||!e.IsValidObject)return null;var en=e.GetEntity(s);return en.IsValid()?en.Get<string>(s.GetField(StateField)):null;}catch{return null;}}

        static bool WriteState(Element e,Guid schemaId,string schemaName,string text)
        {
            try{
                var schema=Schema.Lookup(schemaId);
                // On the first write the schema is created with public read and write access and a
                // single string field. Later writes reuse the schema found by Lookup.
                if(schema==null){var b=new SchemaBuilder(schemaId);b.SetSchemaName(schemaName);b.SetReadAccessLevel(AccessLevel.Public);b.SetWriteAccessLevel(AccessLevel.Public);b.SetVendorId("FentaRel");b.AddSimpleField(StateField,typeof(string));schema=b.Finish();}
                var entity=new Entity(schema);entity.Set(schema.GetField(StateField),text);e.SetEntity(entity);return true;
            }catch(Autodesk.Revit.Exceptions.RegenerationFailedException){throw;}catch(Exception x){DiagLog("Sleeve type state not saved on "+e?.Id+": "+x.Message);return false;}
        }
        /// <summary>
        /// Returns null when no state is stored or the stored text does not parse.
        /// </summary>
        internal static SleeveTypeState ReadTypeState(Element type)=>SleeveTypeRules.TryParse(ReadState(type,TypeSchemaId),out SleeveTypeState s)?s:null;
        static void WriteTypeState(Element type,SleeveTypeState state)=>WriteState(type,TypeSchemaId,"FentaRel_SleeveType",SleeveTypeRules.Serialize(state));
        internal static SleeveOccurrenceState ReadOccurrenceState(Element sleeve)=>SleeveTypeRules.TryParse(ReadState(sleeve,OccurrenceSchemaId),out SleeveOccurrenceState s)?s:null;
        static void WriteOccurrenceState(Element sleeve,SleeveOccurrenceState occ)=>WriteState(sleeve,OccurrenceSchemaId,"FentaRel_SleeveOccurrence",SleeveTypeRules.Serialize(occ));
        /// <summary>
        /// Returns an empty string, never null, when the element, parameter or value is missing or
        /// reading throws.
        /// </summary>
        static string CommentsOf(Element e){try{return e?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString()??"";}catch{return "";}}
        /// <summary>
        /// Returns 0 for a missing, non-double or unreadable parameter, so zero cannot be told
        /// apart from absent.
        /// </summary>
        static double ReadFt(Element e,string name){try{var p=FFParamCompat.GetFF(e,name);return p!=null&&p.StorageType==StorageType.Double?p.AsDouble():0;}catch{return 0;}}
        /// <summary>
        /// Unlike ReadFt, returns null when the parameter is missing, has no value, is not a double
        /// or reading throws.
        /// </summary>
        static double? ReadTypeLength(Element type,Guid guid){try{var p=type.get_Parameter(guid);return p!=null&&p.StorageType==StorageType.Double&&p.HasValue?p.AsDouble():(double?)null;}catch{return null;}}
    }
}
