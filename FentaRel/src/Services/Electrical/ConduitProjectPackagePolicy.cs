/*
 * Reads package policy from an assembly snapshot: the physical element limit and experimental
 * clearance switches. Missing or null sections give defaults (128 elements, flag off), while any
 * present but malformed section throws instead of being ignored.
 */
using Newtonsoft.Json; using Newtonsoft.Json.Linq; using System; using System.Collections.Generic; using System.Linq;
namespace FentaRel.Services.Electrical { public static class ConduitProjectPackagePolicy {
    /// <summary>
    /// The only names accepted both as a queried flag and as a property of experimentalClearance.
    /// </summary>
    static readonly string[] Flags={"straightCylinderEnvelope","primitiveBoundsExclusions","extendedMeasuredRodTipHalo"};
    /// <summary>
    /// A present task needs an integer limit and nonblank fingerprint and package key of at most
    /// 1024 characters, and the limit must be exactly 128 or 512.
    /// </summary>
    public static int MaxPhysicalElements(JObject built) { if(built==null)throw new InvalidOperationException("Assembly snapshot required.");var t=built["projectTask"];if(t==null||t.Type==JTokenType.Null)return 128;var o=t as JObject;if(o!=null&&o["maxPhysicalElements"]?.Type==JTokenType.Integer&&o["inputFingerprint"]?.Type==JTokenType.String&&o["packageKey"]?.Type==JTokenType.String&&!string.IsNullOrWhiteSpace((string)o["inputFingerprint"])&&!string.IsNullOrWhiteSpace((string)o["packageKey"])&&((string)o["inputFingerprint"]).Length<=1024&&((string)o["packageKey"]).Length<=1024){long n=(long)o["maxPhysicalElements"];if(n!=128&&n!=512)throw new InvalidOperationException("Only legacy128 or explicit project512 physical elements are supported.");return (int)n;}throw new InvalidOperationException("Explicit fingerprinted project task and bounded physical limit required.");}
    /// <summary>
    /// The flag name is checked before built, so an unknown name throws even for a null snapshot;
    /// every listed property must be a known boolean, and an absent flag reads as false.
    /// </summary>
    public static bool Experimental(JObject built,string flag) { if(!Flags.Contains(flag,StringComparer.Ordinal))throw new ArgumentException("Unknown experimental clearance flag.");var v=built?["experimentalClearance"];if(v==null||v.Type==JTokenType.Null)return false;var o=v as JObject;if(o==null||o.Properties().Any(p=>!Flags.Contains(p.Name,StringComparer.Ordinal)||p.Value.Type!=JTokenType.Boolean))throw new InvalidOperationException("Experimental clearance controls require explicit known boolean flags.");return (bool?)o[flag]==true;}
}}
