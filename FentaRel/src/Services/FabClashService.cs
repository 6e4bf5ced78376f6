using System;
using System.Globalization;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Applies the fix a user approved for one fabrication clash. The caller holds the open
    /// transaction; the returned QC entry says what was done.
    /// </summary>
    public class FabClashService
    {
        private readonly Document _doc;

        public FabClashService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// An option that carries a move (a straight moved, or an offset changed by a vertical
        /// move) moves the fabrication part. Any other option changes nothing and the entry
        /// carries the manual step it needs, with Applied false.
        /// </summary>
        public FabQCEntry ApplyResolution(FabClash clash, FabResolutionOption option)
        {
            var entry = new FabQCEntry
            {
                ClashIndex = clash.Index,
                ElemId = clash.FabPartId == null ? -1 : (int)clash.FabPartId.Value,
                ActionType = option.Type,
                Action = option.Label,
                Before = Position(clash.FabPartId)
            };

            bool move = option.IsValid && option.MoveVector != null && !option.MoveVector.IsZeroLength()
                && (option.Type == FabResolutionType.MoveStraight || option.Type == FabResolutionType.ChangeOffset);
            if (move && clash.FabPartId != null && _doc.GetElement(clash.FabPartId) != null)
            {
                ElementTransformUtils.MoveElement(_doc, clash.FabPartId, option.MoveVector);
                entry.Applied = true;
            }

            entry.After = Position(clash.FabPartId);
            entry.Notes = entry.Applied
                ? option.Description
                : (string.IsNullOrEmpty(option.ManualGuidance) ? "Nothing was changed." : option.ManualGuidance);
            return entry;
        }

        /// <summary>Centre of the part's bounding box in feet, or empty when it has none.</summary>
        private string Position(ElementId id)
        {
            BoundingBoxXYZ box = id == null ? null : _doc.GetElement(id)?.get_BoundingBox(null);
            if (box == null) return "";
            XYZ c = (box.Min + box.Max) / 2.0;
            return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", c.X, c.Y, c.Z);
        }
    }
}
