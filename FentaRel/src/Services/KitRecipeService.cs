/*
 * Converts kit-recipe chain steps between Newtonsoft JSON objects and typed step classes. Parsing
 * switches on the lower-cased "kind" string to build an itm, rfa, pipe, tap or size-conditional
 * step, and recurses for a tap's accessory and each conditional branch's step. Serialising mirrors
 * this with a type switch and leaves out most fields that hold their "unset" marker (-1, NaN,
 * empty, Default), which parsing reads back as the same marker. Orientation strings pass through
 * ParseOrient and OrientToString, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Serialise / deserialise kit-recipe chain steps to JSON. Pure helper,
    /// no Revit types in method signatures other than FittingOrientation.
    /// </summary>
    public static class KitRecipeService
    {
        #region JSON persistence

        /// <summary>Parse a JArray of step objects into typed ChainStep
        /// instances. Unknown kinds are silently skipped.</summary>
        public static List<ChainStep> ParseSteps(JArray arr)
        {
            // Callers always get a list, empty for a null array.
            var result = new List<ChainStep>();
            if (arr == null) return result;
            foreach (JToken tok in arr)
            {
                // A token that is not an object becomes null here, ParseOneStep returns null for
                // it, and it is skipped.
                var step = ParseOneStep(tok as JObject);
                if (step != null) result.Add(step);
            }
            return result;
        }

        /// <summary>
        /// Returns null for null input or an unrecognised kind. Nested steps are parsed by
        /// recursion, and orientation fields are applied after the kind-specific fields.
        /// </summary>
        public static ChainStep ParseOneStep(JObject jo)
        {
            if (jo == null) return null;
            // A missing kind becomes "", which falls to the default case and yields null. Matching
            // ignores case, so "ITM" and "itm" are equal.
            string kind = (jo["kind"]?.Value<string>() ?? "").ToLowerInvariant();
            ChainStep step = null;

            switch (kind)
            {
                case "itm":
                    string buttonName = jo["button_name"]?.Value<string>();
                    // Without a button name, absent indices default to 0. With a name they default
                    // to -1. For example, {"kind":"itm"} gives PaletteIdx 0 and ButtonIdx 0, while
                    // adding "button_name":"X" gives -1 and -1.
                    int idxDefault = string.IsNullOrEmpty(buttonName) ? 0 : -1;
                    var itm = new ItmStep
                    {
                        ServiceId  = jo["service_id"]?.Value<int>()   ?? -1,
                        ServiceName= jo["service_name"]?.Value<string>(),
                        PaletteIdx = jo["palette_idx"]?.Value<int>()  ?? idxDefault,
                        ButtonIdx  = jo["button_idx"]?.Value<int>()   ?? idxDefault,
                        ButtonName = buttonName,
                        ConditionIdx = jo["condition_idx"]?.Value<int>() ?? -1
                    };
                    step = itm;
                    break;

                case "rfa":
                    var rfa = new RfaStep
                    {
                        FamilyName     = jo["family_name"]?.Value<string>(),
                        TypeName       = jo["type_name"]?.Value<string>(),
                        TypeMatch      = string.Equals(jo["type_match"]?.Value<string>(), "auto", StringComparison.OrdinalIgnoreCase)
                                            ? RfaTypeMatch.Auto : RfaTypeMatch.Select,
                        PumpSideSizeIn = jo["pump_side_size_in"]?.Value<double>() ?? double.NaN,
                        PipeSideSizeIn = jo["pipe_side_size_in"]?.Value<double>() ?? double.NaN,
                        ParamSmallerSize = jo["param_smaller_size"]?.Value<string>(),
                        ParamLargerSize  = jo["param_larger_size"]?.Value<string>(),
                        ParamSingleSize  = jo["param_single_size"]?.Value<string>()
                    };
                    // Entries with an empty key or a null value are dropped.
                    var paramObj = jo["param_equals"] as JObject;
                    if (paramObj != null)
                        foreach (var kv in paramObj)
                        {
                            string val = kv.Value?.Value<string>();
                            if (!string.IsNullOrEmpty(kv.Key) && val != null)
                                rfa.ParamEquals[kv.Key] = val;
                        }
                    step = rfa;
                    break;

                case "pipe":
                    var pipe = new PipeStep
                    {
                        ServiceId         = jo["service_id"]?.Value<int>() ?? -1,
                        StraightKeyword   = jo["straight_keyword"]?.Value<string>(),
                        LengthFt          = jo["length_ft"]?.Value<double>() ?? 1.0
                    };
                    step = pipe;
                    break;

                case "tap":
                    var tap = new TapStep
                    {
                        Accessory       = ParseOneStep(jo["accessory"] as JObject),
                        TapOffsetFt     = jo["tap_offset_ft"]?.Value<double>() ?? 0.5,
                        StubLengthFt    = jo["stub_length_ft"]?.Value<double>() ?? 0.25,
                        TapDirection    = ParseOrient(jo["tap_direction"]?.Value<string>()) ?? FittingOrientation.Top
                    };
                    step = tap;
                    break;

                case "size_conditional":
                    var sc = new SizeConditionalStep();
                    // If branches is not an array, the step keeps an empty branch list, and
                    // entries that are not objects are skipped.
                    var branchesArr = jo["branches"] as JArray;
                    if (branchesArr != null)
                    {
                        foreach (JToken bTok in branchesArr)
                        {
                            var bObj = bTok as JObject;
                            if (bObj == null) continue;
                            sc.Branches.Add(new SizeConditionalBranch
                            {
                                MinDiamIn = bObj["min_diam_in"]?.Value<double>() ?? double.NaN,
                                MaxDiamIn = bObj["max_diam_in"]?.Value<double>() ?? double.NaN,
                                Step      = ParseOneStep(bObj["step"] as JObject)
                            });
                        }
                    }
                    step = sc;
                    break;

                default:
                    // Unknown kinds leave here, before the common orientation fields are read.
                    return null;
            }

            // Orient is overwritten only when a non-empty string was given, so a missing orient
            // leaves the step's initial value.
            if (step != null)
            {
                step.OrientationDeg = jo["orientation_deg"]?.Value<double>() ?? 0.0;
                FittingOrientation? parsed = ParseOrient(jo["orient"]?.Value<string>());
                if (parsed != null) step.Orient = parsed.Value;
            }
            return step;
        }

        /// <summary>Serialise a step list to JSON.</summary>
        public static JArray SerializeSteps(IList<ChainStep> steps)
        {
            // Mirrors ParseSteps: a null list gives an empty array, and null steps or unhandled
            // step types are dropped.
            var arr = new JArray();
            if (steps == null) return arr;
            foreach (var s in steps)
            {
                var jo = SerializeOneStep(s);
                if (jo != null) arr.Add(jo);
            }
            return arr;
        }

        public static JObject SerializeOneStep(ChainStep step)
        {
            // Returns null for null or unhandled step types, which lets the recursive callers omit
            // the accessory or branch step key.
            if (step == null) return null;
            JObject jo;
            switch (step)
            {
                case ItmStep itm:
                    jo = new JObject { ["kind"] = "itm" };
                    // Negative ids are left out, and ParseOneStep reads their absence back as -1.
                    // For palette and button indices, absence reads back as 0 when there is no
                    // button name, not -1.
                    if (itm.ServiceId  >= 0)         jo["service_id"]   = itm.ServiceId;
                    if (!string.IsNullOrEmpty(itm.ServiceName))   jo["service_name"] = itm.ServiceName;
                    if (itm.PaletteIdx >= 0)         jo["palette_idx"]  = itm.PaletteIdx;
                    if (itm.ButtonIdx  >= 0)         jo["button_idx"]   = itm.ButtonIdx;
                    if (!string.IsNullOrEmpty(itm.ButtonName))    jo["button_name"] = itm.ButtonName;
                    if (itm.ConditionIdx >= 0)       jo["condition_idx"]= itm.ConditionIdx;
                    break;

                case RfaStep rfa:
                    jo = new JObject { ["kind"] = "rfa" };
                    if (!string.IsNullOrEmpty(rfa.FamilyName)) jo["family_name"] = rfa.FamilyName;
                    if (!string.IsNullOrEmpty(rfa.TypeName))   jo["type_name"]   = rfa.TypeName;
                    if (rfa.TypeMatch == RfaTypeMatch.Auto) jo["type_match"] = "auto";
                    if (!double.IsNaN(rfa.PumpSideSizeIn)) jo["pump_side_size_in"] = rfa.PumpSideSizeIn;
                    if (!double.IsNaN(rfa.PipeSideSizeIn)) jo["pipe_side_size_in"] = rfa.PipeSideSizeIn;
                    if (!string.IsNullOrEmpty(rfa.ParamSmallerSize)) jo["param_smaller_size"] = rfa.ParamSmallerSize;
                    if (!string.IsNullOrEmpty(rfa.ParamLargerSize))  jo["param_larger_size"]  = rfa.ParamLargerSize;
                    if (!string.IsNullOrEmpty(rfa.ParamSingleSize))  jo["param_single_size"]  = rfa.ParamSingleSize;
                    // The null check keeps a step with no dictionary from failing here.
                    if (rfa.ParamEquals != null && rfa.ParamEquals.Count > 0)
                    {
                        var pe = new JObject();
                        foreach (var kv in rfa.ParamEquals)
                            if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null) pe[kv.Key] = kv.Value;
                        // An object with no valid entries is not written at all.
                        if (pe.Count > 0) jo["param_equals"] = pe;
                    }
                    break;

                case PipeStep pipe:
                    jo = new JObject { ["kind"] = "pipe" };
                    if (pipe.ServiceId >= 0) jo["service_id"] = pipe.ServiceId;
                    if (!string.IsNullOrEmpty(pipe.StraightKeyword)) jo["straight_keyword"] = pipe.StraightKeyword;
                    // The length is always written, even at the 1.0 parse default.
                    jo["length_ft"] = pipe.LengthFt;
                    break;

                case TapStep tap:
                    jo = new JObject { ["kind"] = "tap" };
                    var accObj = SerializeOneStep(tap.Accessory);
                    if (accObj != null) jo["accessory"] = accObj;
                    // The offset, stub length and direction are always written, so parsing never
                    // needs their defaults for output made here.
                    jo["tap_offset_ft"]  = tap.TapOffsetFt;
                    jo["stub_length_ft"] = tap.StubLengthFt;
                    jo["tap_direction"]  = OrientToString(tap.TapDirection);
                    break;

                case SizeConditionalStep sc:
                    jo = new JObject { ["kind"] = "size_conditional" };
                    var branchesArr = new JArray();
                    // A null branch list is written as an empty array, and the branches key is
                    // always present.
                    foreach (var br in (sc.Branches ?? new List<SizeConditionalBranch>()))
                    {
                        if (br == null) continue;
                        var br2 = new JObject();
                        // A branch with no bounds and no step is still written as {}. It parses
                        // back with NaN bounds and a null step.
                        if (!double.IsNaN(br.MinDiamIn)) br2["min_diam_in"] = br.MinDiamIn;
                        if (!double.IsNaN(br.MaxDiamIn)) br2["max_diam_in"] = br.MaxDiamIn;
                        var stepObj = SerializeOneStep(br.Step);
                        if (stepObj != null) br2["step"] = stepObj;
                        branchesArr.Add(br2);
                    }
                    jo["branches"] = branchesArr;
                    break;

                default:
                    return null;
            }

            // Common fields
            if (Math.Abs(step.OrientationDeg) > 1e-9)
                jo["orientation_deg"] = step.OrientationDeg;
            // orientation_deg is left out when within 1e-9 of zero, which parses back as 0.0.
            // orient is left out for Default.
            if (step.Orient != FittingOrientation.Default)
                jo["orient"] = OrientToString(step.Orient);
            return jo;
        }

        private static FittingOrientation? ParseOrient(string s)
        {
            // Null or empty returns null so callers can choose their own fallback. "side" maps to
            // Right, and any other unknown string returns Default.
            if (string.IsNullOrEmpty(s)) return null;
            switch (s.ToLowerInvariant())
            {
                case "top":     return FittingOrientation.Top;
                case "bottom":  return FittingOrientation.Bottom;
                case "left":    return FittingOrientation.Left;
                case "right":   return FittingOrientation.Right;
                case "side":    return FittingOrientation.Right;
                default:        return FittingOrientation.Default;
            }
        }

        /// <summary>
        /// Inverse of ParseOrient, except that "side" is never produced. Default becomes "default",
        /// which ParseOrient maps back to Default through its default case.
        /// </summary>
        private static string OrientToString(FittingOrientation o)
        {
            switch (o)
            {
                case FittingOrientation.Top:     return "top";
                case FittingOrientation.Bottom:  return "bottom";
                case FittingOrientation.Left:    return "left";
                case FittingOrientation.Right:   return "right";
                default:                          return "default";
            }
        }
        #endregion
    }
}
