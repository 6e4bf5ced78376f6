using System;
using System.Text.RegularExpressions;

namespace FentaRel.Services.Electrical;

public class ServingTextParser
{
    private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Compiled;

    // ---- footer / structural ----
    private static readonly Regex FooterRx = new(
        @"^\s*(CONNECTED\s*\(KVA\)|CONNECTED\s*\(AMPS\)|DEMAND\s*\(KVA\)|DEMAND\s*\(AMPS\)" +
        @"|TOTAL\s*LOAD\s*\(KVA\)|TOTAL\s*LOAD\s*\(AMPS\)" +
        @"|RATING|BASIS\s+FOR\s+RATING|SPARE\s*\(\s*%\s*\)?" +
        @"|LOAD\s+CLASSIFICATION|KVA\s*\(THIS\s+PANEL\)|KVA\s*\(SUB-PANELS\)" +
        @"|KVA\s+CONNECTED|KVA\s+DEMAND|DEMAND\s+FACTOR|APPLIANCE\s*#)\s*$", Opts);

    private static readonly Regex SpareRx = new(@"^\s*SPARE\s*$", Opts);
    private static readonly Regex SpaceRx = new(@"^\s*SPACE\s*$", Opts);
    private static readonly Regex SubPanelRx = new(
        @"^\s*PANEL\s+(?<name>[\w\-\.]+)(?:\s+VIA\s+(?<via>[\w\-\.]+))?\s*$", Opts);
    private static readonly Regex StageRx = new(
        @"^\s*(?:STAGE\s+\w+|PB-[\w\s]+|RECEPT\s+(?:LIGHTING|SOUND|ROUND|FOLLOW)\s+(?:RACK|SPOT)(?:\s+\d+)?)\s*$", Opts);

    // ---- lighting ----
    private static readonly Regex LightingRoomRx = new(
        @"^\s*LTG\s*-\s*(?<sub>CORR|RM)\.?\s+(?<rooms>[\w,\s]+?)(?:\s*,\s*ETC\.?)?\s*$", Opts);
    private static readonly Regex LightingExtRx = new(
        @"^\s*LTG\s*-\s*EXTERIOR\s*$", Opts);

    // ---- receptacle ----
    // RECEPT [area] <rooms> [, equipment] [, ETC.]
    // RECEPT CORR SE, NE, SW, NW
    // RECEPT 103
    // RECEPT 156, 158, 160, 201
    private static readonly Regex ReceptRoomRx = new(
        @"^\s*RECEPT\s+(?:(?<sub>CORR|TC|CMP1|RM)\.?\s+)?(?:(?<sub2>CORR|TC|CMP1|RM)\.?\s+)?(?<rooms>[\w]+(?:\s*,\s*[\w]+)*)(?:\s+(?<eq>RACK|CORR\.?|VEST|RACK\s+\d+))?(?:\s*,\s*ETC\.?)?\s*$", Opts);

    // ---- device room ----
    // HAND DRYER RM. 163, 168 [, VEST]       → single typed object at that room
    private static readonly Regex DeviceRoomRx = new(
        @"^\s*(?<dev>HAND\s+DRYER|EWC)\s+RM\.?\s+(?<rooms>[\w]+(?:\s*,\s*[\w]+)*)(?:\s+(?<sub>VEST|CORR\.?))?\s*$", Opts);

    // ---- equipment room description ----
    // MECH 164 AIR-COOLED 12 TON AC UNIT; MAIN VESTIBULE EAST
    // ELEC 164 MAIN DISTRIBUTION PANEL - 2,000A; EAST WALL
    // FA 164 LACROSSE FACP; COMMUNICATIONS ROOM
    // DATA 164 NETWORK EQUIPMENT
    private static readonly Regex EquipRoomDescRx = new(
        @"^\s*(?<eq>MECH|ELEC|FA|DATA)\s+(?<room>[\w]+)\s+(?<desc>.+?)\s*$", Opts);

    // ---- mark + descriptor ----
    // MECH-F1-UH-F1 - JANITOR LIGHTS, OVERHEAD DOOR HEAT, CEILING FAN
    private static readonly Regex MarkDescRx = new(
        @"^\s*(?<mark>[A-Z][A-Z0-9]*(?:[-/][\w\.]+)+)\s*[-—]\s*(?<desc>.+?)\s*$", Opts);
    // MECH-F7-MU4 - STANDALONE
    private static readonly Regex MarkRx = new(
        @"^\s*(?<mark>[A-Z][A-Z0-9]*(?:[-/][\w\.]+)+)\s*$", Opts);

    // ---- satellite: SAT-125 or SAT-127 ----
    private static readonly Regex SatRx = new(
        @"^\s*SAT[-_](?<room>\d+\w*)\s*$", Opts);
    // ---- data outlet: DSSO-125 ----
    private static readonly Regex DataRx = new(
        @"^\s*(?:DSSO|DSSI|DSSO/DSSI)[-_](?<room>\d+\w*)\s*$", Opts);

    // ---- generic system names ----
    private static readonly Regex GenericRx = new(
        @"^\s*(?<sys>FAEP|FACP|DOOR\s+CONTROLS|DDC\s+PANELS?)\s*$", Opts);

    /// <summary>
    /// Patterns are tried in order and the first match wins, so order matters: SAT and DSSO marks
    /// would otherwise match MarkRx, and ELEC or MECH room lines would match EquipRoomDescRx before
    /// the mark forms.
    /// </summary>
    public ServingIntent Parse(string serving)
    {
        // Unmatched text falls through with the default Type and only RawText set; null input is
        // stored as an empty string.
        var i = new ServingIntent { RawText = serving ?? "" };

        // === empty / footer / structural ===
        if (string.IsNullOrWhiteSpace(serving)) { i.Type = IntentType.Space; return i; }
        var s = serving.Trim();
        if (FooterRx.IsMatch(s)) { i.Type = IntentType.FooterRollup; return i; }
        if (SpareRx.IsMatch(s))  { i.Type = IntentType.Spare; return i; }
        if (SpaceRx.IsMatch(s))  { i.Type = IntentType.Space; return i; }

        var m = SubPanelRx.Match(s);
        // VIA is optional; ViaTransformer stays null when it is absent.
        if (m.Success) { i.Type = IntentType.SubPanel; i.PanelName = m.Groups["name"].Value; if (m.Groups["via"].Success) i.ViaTransformer = m.Groups["via"].Value; return i; }

        if (StageRx.IsMatch(s)) { i.Type = IntentType.StageEquipment; return i; }

        // === single-object outlets with marks ===

        // SAT-125 / SAT-127 → DATA outlet at room 125/127
        m = SatRx.Match(s);
        // The mark is the whole trimmed text, e.g. "SAT-125" gives mark SAT-125 and room 125.
        if (m.Success) { i.Type = IntentType.SatOutlet; i.Mark = s.Trim(); i.Category = "DATA"; i.RoomNumbers.Add(m.Groups["room"].Value); return i; }

        // DSSO-103, DSSI-103, DSSO/DSSI-103
        m = DataRx.Match(s);
        if (m.Success) { i.Type = IntentType.DataOutlet; i.Mark = s.Trim(); i.Category = "DATA"; i.RoomNumbers.Add(m.Groups["room"].Value); return i; }

        // === lighting × rooms ===

        // LTG-EXTERIOR (no room target — exterior package is site-wide)
        if (LightingExtRx.IsMatch(s)) { i.Type = IntentType.RoomLighting; i.Category = "LTG"; i.SubArea = "EXTERIOR"; return i; }

        // LTG-CORR. 125, 129, 131, ETC. → LTG × [125,129,131], SubArea=CORR
        // LTG-RM. 105 → LTG × [105], SubArea=RM
        m = LightingRoomRx.Match(s);
        if (m.Success)
        {
            i.Type = IntentType.RoomLighting;
            i.Category = "LTG";
            i.SubArea = m.Groups["sub"].Value.ToUpperInvariant(); // "CORR" or "RM"
            AddRooms(i, m.Groups["rooms"].Value);
            // True for any "ETC" anywhere in the text, not just a trailing ", ETC.".
            i.IsOpenEnded = s.IndexOf("ETC", StringComparison.OrdinalIgnoreCase) >= 0;
            return i;
        }

        // === device at room ===

        // HAND DRYER RM. 163 → single HAND DRYER at 163
        // HAND DRYER RM. 163, 168, VEST → 3 HAND DRYERs
        // EWC RM. 104 → single EWC at 104
        m = DeviceRoomRx.Match(s);
        if (m.Success)
        {
            i.Type = IntentType.RoomDeviceTyped;
            i.EquipmentInRoom = m.Groups["dev"].Value.ToUpperInvariant();
            AddRooms(i, m.Groups["rooms"].Value);
            // "HAND DRYER RM. 163, 168 VEST" gives rooms [163,168] with SubArea VEST rather than a
            // third room.
            if (m.Groups["sub"].Success) i.SubArea = m.Groups["sub"].Value.ToUpperInvariant();
            return i;
        }

        // === receptacles in rooms ===

        // RECEPT CORR SE, NE, SW, NW → RECEPT(CORR) × [SE,NE,SW,NW]
        // RECEPT 103 → RECEPT × [103]
        // RECEPT 156, 158, 160, 201 → RECEPT × [156,158,160,201]
        m = ReceptRoomRx.Match(s);
        if (m.Success)
        {
            i.Type = IntentType.RoomReceptacles;
            i.Category = "RECEPT";
            if (m.Groups["sub"].Success) i.SubArea = m.Groups["sub"].Value.ToUpperInvariant();
            // "RECEPT RM CORR 5" ends with SubArea CORR; a second area word replaces only RM.
            if (m.Groups["sub2"].Success && i.SubArea == "RM") i.SubArea = m.Groups["sub2"].Value.ToUpperInvariant();
            AddRooms(i, m.Groups["rooms"].Value);
            if (m.Groups["eq"].Success) i.EquipmentInRoom = m.Groups["eq"].Value.ToUpperInvariant();
            i.IsOpenEnded = s.IndexOf("ETC", StringComparison.OrdinalIgnoreCase) >= 0;
            return i;
        }

        // === equipment room descriptions ===

        // MECH 164 AIR-COOLED 12 TON AC UNIT; MAIN VESTIBULE EAST → EquipmentInRoom at 164
        m = EquipRoomDescRx.Match(s);
        // The room is a single token and everything after it, including text after a semicolon,
        // becomes the descriptor.
        if (m.Success)
        {
            i.Type = IntentType.EquipmentRoomGrouped;
            i.Category = m.Groups["eq"].Value.ToUpperInvariant();
            i.RoomNumbers.Add(m.Groups["room"].Value);
            i.Descriptor = m.Groups["desc"].Value.Trim();
            return i;
        }

        // === explicit marked equipment ===

        // MECH-F1-UH-F1 - JANITOR LIGHTS, ...
        m = MarkDescRx.Match(s);
        // A mark needs a letter first and a - or / inside, e.g. "MECH-F1-UH-F1 - JANITOR LIGHTS"
        // gives that mark and descriptor.
        if (m.Success)
        {
            i.Type = IntentType.EquipmentMark;
            i.Mark = m.Groups["mark"].Value.Trim();
            i.Descriptor = m.Groups["desc"].Value.Trim();
            return i;
        }

        // MECH-F7-MU4 standalone
        m = MarkRx.Match(s);
        if (m.Success)
        {
            i.Type = IntentType.EquipmentMark;
            i.Mark = m.Groups["mark"].Value.Trim();
            return i;
        }

        // === generic system names ===
        m = GenericRx.Match(s);
        // System names are normalised to upper case, so "ddc panel" becomes "DDC PANEL".
        if (m.Success) { i.Type = IntentType.GenericSystem; i.Mark = m.Groups["sys"].Value.Trim().ToUpperInvariant(); return i; }

        return i;
    }

    /// <summary>
    /// Splits on commas only and drops blanks and ETC tokens; "125, 129, ETC." gives [125,129], and
    /// duplicates are kept.
    /// </summary>
    private static void AddRooms(ServingIntent i, string commaList)
    {
        if (string.IsNullOrEmpty(commaList)) return;
        foreach (var r in commaList.Split(','))
        {
            var t = r.Trim();
            if (!string.IsNullOrEmpty(t) && !t.Equals("ETC", StringComparison.OrdinalIgnoreCase)
                && !t.Equals("ETC.", StringComparison.OrdinalIgnoreCase))
                i.RoomNumbers.Add(t);
        }
    }
}
