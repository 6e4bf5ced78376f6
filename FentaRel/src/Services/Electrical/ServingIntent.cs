/*
 * Holds the result of parsing one serving text line: the intent type plus whichever fields that
 * type fills. ServingTextParser sets only the fields its matched pattern provides, so the rest
 * stay null or empty.
 */
using System.Collections.Generic;

namespace FentaRel.Services.Electrical;

public class ServingIntent
{
    public IntentType Type { get; set; }
    public string RawText { get; set; }

    // EquipmentMark / DataOutlet / SatOutlet
    public string Mark { get; set; }
    public string Descriptor { get; set; }

    // Category / Seed grouping
    public string Category { get; set; }
    public string SubArea { get; set; }

    // Room assignments
    public List<string> RoomNumbers { get; } = new();

    // EquipmentInRoom
    public string EquipmentInRoom { get; set; }

    // SubPanel
    public string PanelName { get; set; }
    public string ViaTransformer { get; set; }

    // Open-ended flag from ", ETC."
    public bool IsOpenEnded { get; set; }

    /// <summary>
    /// Skips null fields and an empty room list. RawText, Descriptor, ViaTransformer and
    /// IsOpenEnded never appear. Example: RoomLighting with LTG, CORR and rooms 125, 129 gives
    /// "RoomLighting cat=LTG sub=CORR rooms=[125,129]".
    /// </summary>
    public override string ToString() =>
        $"{Type}" +
        (Mark != null ? $" mark={Mark}" : "") +
        (Category != null ? $" cat={Category}" : "") +
        (SubArea != null ? $" sub={SubArea}" : "") +
        (RoomNumbers.Count > 0 ? $" rooms=[{string.Join(",", RoomNumbers)}]" : "") +
        (EquipmentInRoom != null ? $" eq={EquipmentInRoom}" : "") +
        (PanelName != null ? $" panel={PanelName}" : "");
}
