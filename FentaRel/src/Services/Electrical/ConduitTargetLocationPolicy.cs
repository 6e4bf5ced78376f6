/*
 * Picks a conduit target position from connector JSON, trying conduit connectors first and then
 * electrical ones. Within a domain, origins are grouped by rounded coordinates: one distinct point
 * is returned, several fall back to the original position flagged for review, and none moves on to
 * the next domain.
 */
using System;using System.Linq;using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical{/// <summary>Selects conduit target location from readable typed connectors; falls back when none or several exist.</summary>
/// <summary>
/// Only objects whose x, y and z are finite JSON numbers count; numeric strings are rejected.
/// </summary>
public static class ConduitTargetLocationPolicy{static bool Point(JToken p){return p is JObject&&new[]{"x","y","z"}.All(k=>p[k]!=null&&(p[k].Type==JTokenType.Float||p[k].Type==JTokenType.Integer)&&!double.IsNaN((double)p[k])&&!double.IsInfinity((double)p[k]));}
/// <summary>
/// Rounding to six decimals merges near-equal origins, e.g. x 1.0000001 and 1.0 both key as "1".
/// </summary>
static string Key(JToken p){return string.Join("|",new[]{"x","y","z"}.Select(k=>Math.Round((double)p[k],6).ToString("R",System.Globalization.CultureInfo.InvariantCulture)));}
/// <summary>
/// Conduit connectors count only with type "End", electrical ones with any type; null connectors
/// and a null original yield a null position.
/// </summary>
public static JObject Select(JObject original,JArray connectors){var endpoints=(connectors??new JArray()).OfType<JObject>().Where(c=>Point(c["origin"])).ToList();foreach(var domain in new[]{"DomainCableTrayConduit","DomainElectrical"}){var pointGroups=endpoints.Where(c=>(string)c["domain"]==domain&&(domain!="DomainCableTrayConduit"||(string)c["type"]=="End")).GroupBy(c=>Key(c["origin"]),StringComparer.Ordinal).ToList();if(pointGroups.Count==1)return new JObject{["position"]=pointGroups[0].First()["origin"].DeepClone(),["positionKind"]= domain=="DomainCableTrayConduit"?"unique-conduit-connector-origin":"unique-electrical-connector-origin-coordination-only",["physicallyConnected"]=false};if(pointGroups.Count>1)return new JObject{["position"]=original?.DeepClone(),["positionKind"]="instance-position-multiple-connector-targets-require-review",["physicallyConnected"]=false};}return new JObject{["position"]=original?.DeepClone(),["positionKind"]="instance-position-no-readable-connector-target",["physicallyConnected"]=false};}}}
