/*
 * Pure helpers that decide whether a hanger rod should extend to the level above it and that word
 * the issues raised when it cannot. Elevations are compared in feet with small tolerances, and
 * non-finite inputs are treated as "no level" or as out of range.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Hangers;

internal static class SolidHangerLevelChoice
{
    internal const string NoLevelIssue="No level is above this hanger in this model. Levels in linked models are not used.";
    private static bool Finite(double value) => !double.IsNaN(value)&&!double.IsInfinity(value);
    /// <summary>
    /// Returns the index of the lowest finite elevation that lies more than 1e-6 ft above the pipe
    /// center. It returns -1 when the list is null, the center is not finite or nothing lies above.
    /// With elevations [10, 12, 11] and a center of 10, it returns index 2; near-equal values keep
    /// the earlier index.
    /// </summary>
    internal static int FirstAbove(IList<double> elevations,double pipeCenterFeet)
    {
        if(elevations is null||!Finite(pipeCenterFeet)) return -1;
        int best=-1;
        for(int i=0;i<elevations.Count;i++)
        {
            double value=elevations[i];
            if(!Finite(value)||value<=pipeCenterFeet+1e-6)continue;
            if(best<0||value<elevations[best]-1e-9)best=i;
        }
        return best;
    }
    /// <summary>
    /// Also returns true when any input is not finite, so a missing value counts as too far.
    /// </summary>
    internal static bool BeyondMaximum(double levelFeet,double rodBaseFeet,double maximumFeet)=>!Finite(levelFeet)||!Finite(rodBaseFeet)||!Finite(maximumFeet)||levelFeet-rodBaseFeet>maximumFeet+1e-6;
    /// <summary>
    /// Formats the maximum with up to two decimals in invariant culture, so 10 reads "10" and
    /// 10.456 reads "10.46".
    /// </summary>
    internal static string TooFarIssue(string? levelName,double maximumFeet)=>"The level above, "+Name(levelName)+", is beyond the maximum rod length of "+maximumFeet.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)+" ft. The rod uses the configured length.";
    internal static string TooCloseIssue(string? levelName)=>"The level above, "+Name(levelName)+", is too close for this hanger and its minimum rod. The rod uses the configured length.";
    private static string Name(string? value)=>string.IsNullOrWhiteSpace(value)?"an unnamed level":value!.Trim();
    /// <summary>
    /// On a first placement or an explicit update, the setting alone decides. On refresh, a blank
    /// previous mode counts as structure-face-attached. A level-extended hanger keeps using the
    /// level even with the setting off. Structure-face-attached, or configured-length after a level
    /// was tried, uses the level only if the setting is on.
    /// </summary>
    internal static bool UsesLevel(bool refresh,bool explicitUpdate,string? previousMode,bool triedLevel,bool settingOn)=>!refresh||explicitUpdate?settingOn:((string.IsNullOrWhiteSpace(previousMode)?"structure-face-attached":previousMode)=="level-extended"||(settingOn&&((string.IsNullOrWhiteSpace(previousMode)?"structure-face-attached":previousMode)=="structure-face-attached"||((previousMode=="configured-length")&&triedLevel))));
    internal struct LevelSnapshot{internal string? UniqueId;internal double Elevation;internal string? Name;}
    /// <summary>
    /// A configured-length hanger that tried a level reacts to any change. A level-extended hanger
    /// reacts when its own level moves by more than 1e-5 ft or is renamed, when its stored level
    /// data is blank or not finite, or when another level now sits between the pipe center and its
    /// level. Other modes, and a null or empty list, give false.
    /// </summary>
    internal static bool LevelChangeAffects(string? mode,bool triedLevel,string? levelUniqueId,double levelElevationFeet,string? levelName,double pipeCenterFeet,IEnumerable<LevelSnapshot>? changed)
    {
        if(changed is null)return false;
        if((mode=="configured-length")&&triedLevel)return changed.Any();
        if(mode!="level-extended")return false;
        foreach(LevelSnapshot level in changed)
        {
            if(string.IsNullOrWhiteSpace(levelUniqueId)||!Finite(levelElevationFeet)||!Finite(pipeCenterFeet))return true;
            if(string.Equals(level.UniqueId,levelUniqueId,StringComparison.Ordinal)){if(!(Finite(level.Elevation)&&Math.Abs(level.Elevation-levelElevationFeet)<=1e-5)||!string.Equals(level.Name??"",levelName??"",StringComparison.Ordinal))return true;continue;}
            if(Finite(level.Elevation)&&level.Elevation>pipeCenterFeet+1e-6&&level.Elevation<=levelElevationFeet+1e-6)return true;
        }
        return false;
    }
}
