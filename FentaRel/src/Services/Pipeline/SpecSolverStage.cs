/*
 * Fills ctx.Spec for one conversion. It first reads the target service's name from the document's
 * fabrication configuration, then asks the master database for the spec rule matching that name
 * and the target spec name. The gauge, material, seam, joint and insulation are copied from that
 * rule. When no rule matches, it adds a warning and leaves ctx.Spec unresolved.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using FentaRel.Data;
using FentaRel.Models;

namespace FentaRel.Services.Pipeline
{
public class SpecSolverStage : IPipelineStage
{
private readonly Document _doc;
public SpecSolverStage(Document doc) { this._doc = doc; }

public string StageName => "Spec Solver";

public void Run(FabConversionContext ctx)
{
// Stays empty if the configuration or the service lookup fails, and the spec lookup then runs with
// an empty service name.
var serviceName = "";
var cfg         = GetConfig();

if (cfg != null)
{
try
{
var serviceObj = cfg.GetService(ctx.TargetServiceId);
if (serviceObj != null) serviceName = serviceObj.Name ?? "";
}
catch { }
}

var db   = LandeToMasterDatabase.Load();
var spec = db.ResolveSpec(serviceName, ctx.TargetSpecName ?? "");
if (spec == null)
{
ctx.AddWarning(
$"SpecSolver: no spec rule for service={serviceName} " +
$"spec={ctx.TargetSpecName}");
return;
}

ctx.Spec.Gauge        = spec.Gauge        ?? "";
ctx.Spec.Material     = spec.Material     ?? "";
ctx.Spec.Seam         = spec.Seam         ?? "";
ctx.Spec.Joint        = spec.Joint        ?? "";
ctx.Spec.Insulation   = spec.Insulation   ?? "";
// Marked resolved even when some fields came back empty, and the two checks below only warn.
ctx.Spec.IsResolved   = true;

if (string.IsNullOrEmpty(ctx.Spec.Gauge))
ctx.AddWarning("SpecSolver: gauge is empty");
if (string.IsNullOrEmpty(ctx.Spec.Material))
ctx.AddWarning("SpecSolver: material is empty");

ctx.AddNote("SpecSolver: spec resolved — validate against project spec list before deploying");
}

private FabricationConfiguration? GetConfig()
{
// Returns null on any exception, so Run continues with an empty service name.
try { return FabricationConfiguration.GetFabricationConfiguration(_doc); }
catch { return null; }
}
}
}
