/*
 * Stores and checks a rack's recipe JSON on a Revit DirectShape through extensible storage, using
 * one schema with a single string field, RecipeJson. Write stamps the version and source,
 * validates, serializes, attaches the entity, reads the string back to confirm it matches, and
 * then runs Read. Read accepts only DirectShapes whose ApplicationId is AppId, parses the JSON,
 * checks version 1 and source "DirectShape", and runs the same ValidateState. Any missing schema,
 * entity or field value raises InvalidOperationException rather than returning partial data. Point
 * converts between Revit XYZ and three-element JSON arrays.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using JObject = Newtonsoft.Json.Linq.JObject;
using JArray = Newtonsoft.Json.Linq.JArray;
using JToken = Newtonsoft.Json.Linq.JToken;
using JTokenType = Newtonsoft.Json.Linq.JTokenType;

namespace FentaRel.Services.Hangers;

internal static class DirectShapeRackStorage
{
    internal const string AppId = "FentaRel.DirectShapeRack";
    /// <summary>
    /// This fixed GUID is how the schema is found again in later sessions; a different GUID would
    /// make Schema.Lookup return null and Read throw for existing racks.
    /// </summary>
    private static readonly Guid SchemaId = new("c349b569-8ab2-4fc5-9a8f-486ac2d59b87");
    internal static bool IsOwned(Element element) => element is DirectShape ds && ds.ApplicationId == AppId;
    internal static JObject Read(Element element)
    {
        // Elements that are not owned give null rather than an exception, so callers can probe any
        // element.
        if (!IsOwned(element)) return null;
        var schema = Schema.Lookup(SchemaId);
        if (schema == null) throw new InvalidOperationException("The DirectShape rack lost its recipe storage schema.");
        var entity = element.GetEntity(schema);
        if (!entity.IsValid()) throw new InvalidOperationException("The DirectShape rack lost its recipe and membership data.");
        // JObject.Parse throws on malformed JSON, so a corrupt string fails here before any field
        // check.
        var state = JObject.Parse(entity.Get<string>(schema.GetField("RecipeJson")));
        // A missing version casts to null, becomes 0, and is rejected the same way as a wrong one.
        if (((int?)state["version"]).GetValueOrDefault() != 1 || (string)state["source"] != "DirectShape") throw new InvalidOperationException("The DirectShape rack recipe version is unavailable.");
        ValidateState(state);
        return state;
    }
    internal static void Write(DirectShape element, JObject state)
    {
        if (element == null || state == null) throw new ArgumentNullException("A DirectShape rack and its recipe are required.");
        // The recipe id is checked before any schema is created, so an unsupported recipe leaves
        // the document unchanged.
        DirectShapeRackRecipe.Require((string)state["recipeId"]);
        var schema = Schema.Lookup(SchemaId);
        if (schema == null)
        {
            // The schema is built only the first time; later calls reuse the one found by Lookup.
            var builder=new SchemaBuilder(SchemaId); builder.SetSchemaName("FentaRel_DirectShapeRackRecipe"); builder.SetReadAccessLevel(AccessLevel.Public); builder.SetWriteAccessLevel(AccessLevel.Public); builder.AddSimpleField("RecipeJson", typeof(string));
            schema = builder.Finish();
        }

        // These stamps overwrite any caller values on the passed object itself, so the caller's
        // JObject is changed.
        state["version"] = 1; state["source"] = "DirectShape"; ValidateState(state);
        string json = state.ToString(Newtonsoft.Json.Formatting.None);
        var entity = new Entity(schema); entity.Set(schema.GetField("RecipeJson"), json); element.SetEntity(entity);
        // Reading the stored string back and comparing it ordinally confirms the entity really
        // took the exact JSON that was validated.
        var stored=element.GetEntity(schema); if (!stored.IsValid()||!string.Equals(stored.Get<string>(schema.GetField("RecipeJson")),json,StringComparison.Ordinal)) throw new InvalidOperationException("Cannot retain the DirectShape rack recipe, cuts and member identities.");
        // Re-reads through the same path that readers use, so a write that Read would reject fails
        // now.
        Read(element);
    }
    private static void ValidateState(JObject state)
    {
        void Need(bool ok,string message){if(!ok)throw new InvalidOperationException("The DirectShape rack recipe is incomplete: "+message);}
    // Numbers must be integer or float tokens and within 1e-9 of the recipe value; a string
    // "1.625" fails even though it reads as the same number.
    void Number(JToken token,double expected,string field){Need(token!=null&&(token.Type==JTokenType.Integer||token.Type==JTokenType.Float)&&TrapezeNwcGeometry.Finite((double)token)&&Math.Abs((double)token-expected)<.000000001,field);}
    DirectShapeRackRecipe.Require((string)state["recipeId"]);
    var stock=state["profileSource"] as JObject;Need(stock!=null&&(string)stock["sha256"]==DirectShapeRackRecipe.ProfileSourceSha256&&(string)stock["url"]==DirectShapeRackRecipe.ProfileSourceUrl,"verified profile source");
    Number(stock?["widthInches"],DirectShapeRackRecipe.WidthInches,"stock profile width");Number(stock?["depthInches"],DirectShapeRackRecipe.DepthInches,"stock profile depth");Number(stock?["wallInches"],DirectShapeRackRecipe.WallInches,"stock profile wall");
    // At least two pipe ids are needed, none blank, and no duplicates under ordinal comparison.
    var pipes=state["pipeUids"] as JArray;Need(pipes!=null&&pipes.Count>=2&&pipes.All(id=>id.Type==JTokenType.String&&!string.IsNullOrWhiteSpace((string)id))&&pipes.Values<string>().Distinct(System.StringComparer.Ordinal).Count()==pipes.Count,"selected pipe identities");
    foreach(string key in new[]{"origin","along","across"})Point(state[key]);
    // Each list must hold exactly two points, one per rod, indexed 0 and 1.
    foreach(string key in new[]{"rodBottoms","rodTops"}){var list=state[key] as JArray;Need(list?.Count==2,key);foreach(var p in list)Point(p);}
    var lengths=state["rodLengthsFeet"] as JArray;Need(lengths?.Count==2&&lengths.All(length=>length.Type==JTokenType.Integer||length.Type==JTokenType.Float),"rod cut lengths");Need(lengths.All(length=>TrapezeNwcGeometry.Finite((double)length)&&(double)length>0),"positive rod cut lengths");
    // Exactly seven component objects, each with a non-blank role and geometryFingerprint, and
    // seven distinct roles.
    var solids=state["componentSolids"] as JArray;Need(solids?.Count==7&&solids.OfType<JObject>().All(component=>!string.IsNullOrWhiteSpace((string)component["role"])&&!string.IsNullOrWhiteSpace((string)component["geometryFingerprint"]))&&solids.Values<JObject>().Select(component=>(string)component["role"]).Distinct().Count()==7,"seven stock components");
    // Zero, one or two anchors are allowed.
    var anchors=state["anchors"] as JArray;Need(anchors!=null&&anchors.Count<=2,"rod contact records");Need(anchors.OfType<JObject>().Count()==anchors.Count,"rod contact record types");
    foreach(JObject anchor in anchors){Need(anchor["rodIndex"]?.Type==JTokenType.Integer&&(int)anchor["rodIndex"]>=0&&(int)anchor["rodIndex"]<2,"rod contact index");Need(!string.IsNullOrWhiteSpace((string)anchor["key"])&&!string.IsNullOrWhiteSpace((string)anchor["structureUid"])&&!string.IsNullOrWhiteSpace((string)anchor["stableReference"]),"rod contact identity");Point(anchor["position"]);}
    // Distinct rod indexes mean at most one anchor per rod; two anchors both on rod 0 fail.
    Need(anchors.OfType<JObject>().Select(anchor=>(int)anchor["rodIndex"]).Distinct().Count()==anchors.Count,"distinct rod contacts");
    Need(state["attachmentPolicy"] is JObject,"saved attachment policy");
    Need(!string.IsNullOrWhiteSpace((string)state["pipeFingerprint"]),"selected pipe fingerprint");
    // Zero clearance is accepted; negative values are not.
    Need(state["minimumRodClearanceFeet"]!=null&&TrapezeNwcGeometry.Finite((double)state["minimumRodClearanceFeet"])&&(double)state["minimumRodClearanceFeet"]>=0,"reviewed rod clearance");
    // Cut entries are positional: 0 channel, 1 rods, 2 washers, 3 nuts.
    var cuts=state["cutList"] as JArray;Need(cuts?.Count==4&&cuts.All(cut=>cut is JObject),"stock cut list");
    // The channel cut must equal channelLengthFeet, so the cut list cannot drift from the saved
    // length.
    Number(cuts[0]["quantity"],1,"channel quantity");Number(cuts[0]["cutLengthFeet"],(double)state["channelLengthFeet"],"channel cut");
    // Rod cut i must match rodLengthsFeet[i]; for example, lengths [2.5, 3.0] need cutsFeet [2.5,
    // 3.0] in the same order.
    Number(cuts[1]["quantity"],2,"rod quantity");var rodCuts=cuts[1]["cutsFeet"] as JArray;Need(rodCuts?.Count==2,"rod cut list");for(int i=0;i<2;i++)Number(rodCuts[i],(double)lengths[i],"rod cut length");
    Number(cuts[2]["quantity"],2,"washer quantity");Number(cuts[2]["widthInches"],DirectShapeRackRecipe.WasherWidthInches,"washer width");Number(cuts[2]["thicknessInches"],DirectShapeRackRecipe.WasherThicknessInches,"washer stock thickness");Number(cuts[2]["holeInches"],DirectShapeRackRecipe.WasherHoleInches,"washer hole");
    Number(cuts[3]["quantity"],2,"nut quantity");Number(cuts[3]["acrossFlatsInches"],DirectShapeRackRecipe.NutAcrossFlatsInches,"nut width across flats");Number(cuts[3]["thicknessInches"],DirectShapeRackRecipe.NutThicknessInches,"nut thickness");Need((string)cuts[3]["sourceUrl"]==DirectShapeRackRecipe.NutSourceUrl,"nut source identity");
    Need(!string.IsNullOrWhiteSpace((string)state["geometryFingerprint"]),"actual geometry fingerprint");
    // These three values only have to be finite; there is no range check.
    foreach(string key in new[]{"stationFeet","channelLengthFeet","bearingTopFeet"})Need(state[key]!=null&&TrapezeNwcGeometry.Finite((double)state[key]),key);
    }
    /// <summary>
    /// Writes the [X, Y, Z] layout that Point(JToken) reads back.
    /// </summary>
    internal static JArray Point(XYZ p)=>new(p.X,p.Y,p.Z);
    internal static XYZ Point(JToken token)
    {
        // Anything other than an array of exactly three entries is rejected, including null.
        var p=token as JArray; if(p==null||p.Count!=3)throw new InvalidOperationException("A DirectShape rack recipe point is unreadable.");
        double x=(double)p[0],y=(double)p[1],z=(double)p[2];
        if(!TrapezeNwcGeometry.Finite(x)||!TrapezeNwcGeometry.Finite(y)||!TrapezeNwcGeometry.Finite(z))throw new InvalidOperationException("A DirectShape rack recipe point is invalid.");
        return new XYZ(x,y,z);
    }
}
