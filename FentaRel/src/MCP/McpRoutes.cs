using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Services;
using FentaRel.Services.SystemConversion;
using Parameter = Autodesk.Revit.DB.Parameter;
using HttpListenerContext = System.Net.HttpListenerContext;
using HttpListenerRequest = System.Net.HttpListenerRequest;
using HttpListenerResponse = System.Net.HttpListenerResponse;
using ListenerPrefixCollection = System.Net.HttpListenerPrefixCollection;

namespace FentaRel.MCP
{
    /// <summary>
    /// API routes executed on the Revit thread.
    /// </summary>
    public partial class McpRoutes
    {
        // ── System Converter run cache ──────────────────────────────────
        private static readonly ConcurrentDictionary<Guid, PreflightReport> SystemConverterRuns
            = new ConcurrentDictionary<Guid, PreflightReport>();
        private const int SystemConverterRunCap = 32;

        private const double METERS_TO_FEET = 3.280839895;

        private static readonly ConcurrentDictionary<int, ElementId> _materialByRgb = new();
        public static readonly ConcurrentDictionary<string, List<JObject>> ShapeForgeManifestByParent = new(StringComparer.Ordinal);
        public static readonly ConcurrentDictionary<long, string> ShapeForgeParentIdToUid = new();
        public static readonly ConcurrentDictionary<string, List<long>> ShapeForgeHangerIdsByParent = new(StringComparer.Ordinal);
        public static readonly ConcurrentDictionary<JObject, PreparedMesh> PreparedMeshByObj = new();
        private static readonly ConcurrentDictionary<string, bool> _fentaRelParamsBoundByDocPath = new(StringComparer.OrdinalIgnoreCase);
        public static readonly ConcurrentDictionary<string, ElementId> DirectShapeTypeByKey = new();

        private const string FENTAREL_PARAMS_TXT =
            "# FentaRel canonical shared parameters. Do not edit.\r\n" +
            "*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n" +
            "*GROUP\tID\tNAME\r\nGROUP\t1\tFentaRel\r\n" +
            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n" +
            "PARAM\taf000001-f16e-4e00-9000-000000000001\tFentaRel_Kind\tTEXT\t\t1\t1\tSemantic kind from ShapeForge (DirectShape/Hanger/etc.).\t1\t1\r\n" +
            "PARAM\taf000001-f16e-4e00-9000-000000000002\tFentaRel_ParentId\tTEXT\t\t1\t1\tUniqueId of the MEP element this element hangs from.\t1\t1\r\n" +
            "PARAM\taf000001-f16e-4e00-9000-000000000003\tFentaRel_RodDiameter\tLENGTH\t\t1\t1\tThreaded rod diameter.\t1\t1\r\n" +
            "PARAM\taf000001-f16e-4e00-9000-000000000004\tFF_RodLength\tLENGTH\t\t1\t1\tThreaded rod length from strut to structure.\t1\t1\r\n" +
            "PARAM\taf000001-f16e-4e00-9000-000000000005\tFentaRel_StrutWidth\tLENGTH\t\t1\t1\tStrut / channel nominal width (e.g. 1-5/8 for P1000).\t1\t1\r\n" +
            "PARAM\taf000001-f16e-4e00-9000-000000000006\tFentaRel_TrapezeWidth\tLENGTH\t\t1\t1\tHorizontal span between the two rods.\t1\t1\r\n" +
            "PARAM\taf000001-f16e-4e00-9000-000000000007\tFentaRel_Clearance\tLENGTH\t\t1\t1\tAir-gap clearance between strut top and duct/insulation bottom.\t1\t1\r\n" +
            "PARAM\taf000001-f16e-4e00-9000-00000000e008\tFentaRel_Embed\tYESNO\t\t1\t1\tCast-in (post-installed otherwise).\t1\t1\r\n" +
            "PARAM\taf000001-f16e-4e00-9000-000000000009\tFentaRel_Vendor\tTEXT\t\t1\t1\tManufacturer hint (Unistrut, B-Line, Hilti, Atkore, etc.).\t1\t1\r\n" +
            "PARAM\taf000001-f16e-4e00-9000-00000000000a\tFentaRel_Spacing\tLENGTH\t\t1\t1\tAlong-the-duct spacing between consecutive hangers.\t1\t1\r\n";

        private static readonly BuiltInCategory[] FentaRelParamCategories = { BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_GenericModel };

        public static string JsonError(string msg) =>
            JsonConvert.SerializeObject(new { error = msg }, Formatting.Indented);

        private static string Ok(object data) =>
            JsonConvert.SerializeObject(data, Formatting.Indented);
    }
}
