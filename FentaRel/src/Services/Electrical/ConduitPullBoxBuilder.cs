/*
 * Places one electrical pull box family instance in a Revit model from a JSON request, and later
 * checks that the placed box still matches that request. Build validates the request and requires
 * an open transaction. It creates the instance at the requested point and rotation and confirms
 * that no other element appeared. Read checks type, level, location, orientation and matching
 * round conduit ports, then packages them with geometry. VerifyExisting ties a stored snapshot
 * back to the same request hash and instance, and compares current geometry and ports with the
 * snapshot.
 */
using System; using System.Collections.Generic; using System.Linq; using Autodesk.Revit.DB; using Autodesk.Revit.DB.Structure; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical {
 public sealed class ConduitPullBoxBuilder {
  private readonly Document document; public ConduitPullBoxBuilder(Document document){this.document=document??throw new ArgumentNullException(nameof(document));}
  public static void ValidateRequest(JObject request){
   ConduitAssemblyGeometry.Need(request!=null && !string.IsNullOrWhiteSpace((string)request["nodeKey"]) && !string.IsNullOrWhiteSpace((string)request["symbolUniqueId"]) && !string.IsNullOrWhiteSpace((string)request["levelUniqueId"]),"Exact box node, loaded symbol and level identities are required.");
   ConduitAssemblyGeometry.Coordinates(request["position"]);ConduitAssemblyGeometry.Number(request["rotationRadians"]);
   // The port count must be a whole number from 2 to 128: 4.0 passes, 4.5 fails.
   double ports=ConduitAssemblyGeometry.Number(request["requiredPortCount"]); double size=ConduitAssemblyGeometry.Number(request["nominalDiameterFt"]); ConduitAssemblyGeometry.Need(ports>=2&&ports<=128&&ports==Math.Floor(ports)&&size>0,"Require 2–128 physical ports and a positive nominal diameter.");
   // Only a JSON Boolean true counts; the string "true" or the number 1 fails.
   ConduitAssemblyGeometry.Need(request["reviewedBoxDimensions"]?.Type==JTokenType.Boolean && (bool)request["reviewedBoxDimensions"],"Box dimensions and installation suitability must be explicitly reviewed with a Boolean true.");
  }
  public JObject Build(JObject request){
   ValidateRequest(request);
   ConduitAssemblyGeometry.Need(document.IsModifiable,"Box creation requires the caller's transaction and rollback on any failure.");
   var symbol=document.GetElement((string)request["symbolUniqueId"]) as FamilySymbol;var level=document.GetElement((string)request["levelUniqueId"]) as Level;
   // Only one-level-based families are accepted, and a type without a category maps to 0 and fails
   // the next category check.
   ConduitAssemblyGeometry.Need(symbol!=null && level!=null&&symbol.Family.FamilyPlacementType==FamilyPlacementType.OneLevelBased,"The exact loaded unhosted one-level family and level are required.");
   long category=symbol.Category?.Id.Value??0; ConduitAssemblyGeometry.Need(category==-2001040||category==-2001060||category==-2008128,"The selected type is not an eligible electrical box candidate.");
   // Ids present before placement, compared afterwards to find everything the creation added.
   var before=new HashSet<long>(ConduitAssemblyGeometry.AllIdentities(document).Select(t=>(long)t));
   // An inactive type is activated and the model regenerated before an instance is created from
   // it.
   if(!symbol.IsActive)symbol.Activate();document.Regenerate();
   var position=ConduitAssemblyGeometry.Point(request["position"]);
   var created=document.Create.NewFamilyInstance(position,symbol,level,StructuralType.NonStructural) as FamilyInstance;ConduitAssemblyGeometry.Need(created!=null,"Revit did not create the exact box family.");
   document.Regenerate();var loc=(created.Location as LocationPoint)?.Point;ConduitAssemblyGeometry.Need(loc!=null,"Box location is unavailable.");
   // When the read-back location is more than 1e-7 from the request, the instance is moved by the
   // difference.
   if(loc.DistanceTo(position)>1e-7){ElementTransformUtils.MoveElement(document,created.Id,position-loc);}
   double rotation=ConduitAssemblyGeometry.Number(request["rotationRadians"]);
   // Rotation turns about a vertical axis through the requested point, so the position is kept;
   // angles below 1e-10 are skipped.
   if(Math.Abs(rotation)>1e-10){ElementTransformUtils.RotateElement(document,created.Id,Line.CreateBound(position,position+XYZ.BasisZ),rotation);}
   document.Regenerate();
   var implicitNew=ConduitAssemblyGeometry.AllIdentities(document).Select(t=>(long)t).Where(id=>!before.Contains(id)).ToList();
   // The one new id must be the created box; any nested or extra element makes the build fail.
   ConduitAssemblyGeometry.Need(implicitNew.Count==1&&implicitNew[0]==created.Id.Value,"The box family created additional implicit elements; explicit ownership review is required.");
   // The request copy and its hash let VerifyExisting later match this snapshot to the same
   // request.
   var result=Read(created,request,true);result["request"]=(JObject)request.DeepClone();result["requestFingerprint"]=ConduitAssemblyGeometry.RequestHash(request);return result;
  }
  private JObject Read(FamilyInstance box,JObject request,bool requireFree){
   var loc=box.Location as LocationPoint;var requested=ConduitAssemblyGeometry.Point(request["position"]);
   ConduitAssemblyGeometry.Need(box.Symbol.UniqueId==(string)request["symbolUniqueId"]&&box.LevelId==document.GetElement((string)request["levelUniqueId"])?.Id&&loc!=null&&loc.Point.DistanceTo(requested)<=1e-5,"The actual box type, level or location differs.");
   double angle=ConduitAssemblyGeometry.Number(request["rotationRadians"]);var expectedX=new XYZ(Math.Cos(angle),Math.Sin(angle),0);
   // Local X must lie within about 0.26 degrees of (cos angle, sin angle, 0), since
   // arccos(0.99999) is about 0.0045 rad.
   ConduitAssemblyGeometry.Need(!box.Mirrored&&box.GetTransform().BasisX.Normalize().DotProduct(expectedX)>0.99999,"The box's actual orientation differs.");
   var connectors=box.MEPModel?.ConnectorManager;ConduitAssemblyGeometry.Need(connectors!=null,"The loaded family has no actual physical connector manager.");
   double size=ConduitAssemblyGeometry.Number(request["nominalDiameterFt"]);
   // Only round end connectors in the conduit domain whose diameter matches within 1e-6 count;
   // sorting by Id keeps the list order stable for the string comparison in VerifyExisting.
   var ports=connectors.Connectors.Cast<Connector>().Where(c=>c.Domain==Domain.DomainCableTrayConduit && c.ConnectorType==ConnectorType.End).Where(c=>c.Shape==ConnectorProfileType.Round&&Math.Abs(c.Radius*2-size)<=1e-6).OrderBy(c=>c.Id).ToList();
   // At creation every matched port must be unconnected, while verification passes false so that
   // ports joined to conduit later are allowed.
   ConduitAssemblyGeometry.Need(ports.Count>=ConduitAssemblyGeometry.Number(request["requiredPortCount"])&&(!requireFree||ports.All(c=>!c.IsConnected)),"The actual loaded box lacks enough distinct round conduit ports of the requested size, or its new ports are already connected.");
   var portData=new JArray(ports.Select(c=>new JObject{["id"]=c.Id,["origin"]=ConduitAssemblyGeometry.Point(c.Origin),["direction"]=ConduitAssemblyGeometry.Point(c.CoordinateSystem.BasisZ.Normalize()),["nominalDiameterFt"]=c.Radius*2}));
   var geometry=ConduitAssemblyGeometry.Geometry(box);
   return new JObject{["ok"]=true,["createdElements"]=new JArray(ConduitAssemblyGeometry.Identity(box,"pull-box")),["ports"]=portData,["bounds"]=geometry["bounds"].DeepClone(),["geometry"]=geometry,["placementStatus"]="native-family-physical-ports-verified-dimensions-user-reviewed"};
  }
  public JObject VerifyExisting(JObject request,JObject snapshot){
   ValidateRequest(request);ConduitAssemblyGeometry.Need(snapshot!=null&&(string)snapshot["requestFingerprint"]==ConduitAssemblyGeometry.RequestHash(request),"The retained box request differs.");
   var created=snapshot["createdElements"] as JArray;ConduitAssemblyGeometry.Need(created?.Count==1&&(string)created[0]["kind"]=="pull-box","The box snapshot must own exactly one family instance.");
   // The element at the stored id must also carry the stored unique id, so a reused or replaced
   // element is rejected.
   var box=document.GetElement(new ElementId((long)created[0]["id"])) as FamilyInstance;ConduitAssemblyGeometry.Need(box!=null&&box.UniqueId==(string)created[0]["uniqueId"],"The exact box identity is unavailable.");
   // Ports are compared as compact JSON strings, so any change in id, origin, direction, diameter
   // or order fails.
   var current=Read(box,request,false);ConduitAssemblyGeometry.Need((string)(((JObject)current["geometry"]))["fingerprint"]==(string)(((JObject)snapshot["geometry"]))["fingerprint"] && current["ports"].ToString(Formatting.None)==snapshot["ports"]?.ToString(Formatting.None),"The box geometry or physical port contract changed.");
   current["request"]=(JObject)request.DeepClone();current["requestFingerprint"]=ConduitAssemblyGeometry.RequestHash(request);return current;
  }
 }
}
