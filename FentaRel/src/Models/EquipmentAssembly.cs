using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace FentaRel.Models
{
    /// <summary>
    /// A self-contained, relocatable trailer/rig assembly that plugs into
    /// a trench header line and can be pulled aside for access.
    ///
    /// An EquipmentAssembly is NOT equipment in the pump/tank/generator
    /// sense. It holds an ordered chain of placement steps, rolled up
    /// into a named unit with an explicit flow direction.
    ///
    /// STATUS: data model only. There is no placement method and no
    /// Revit API call in here.
    /// </summary>
    public class EquipmentAssembly
    {
        /// <summary>
        /// Ordered chain of target parts.
        /// </summary>
        public List<AssemblyStep> Steps { get; } = new List<AssemblyStep>();

        /// <summary>
        /// Direction the line flows along. Defaults to BasisX.
        /// </summary>
        public XYZ FlowDirection { get; set; } = XYZ.BasisX;

        /// <summary>
        /// Display name shown wherever this assembly shows up in the UI.
        /// </summary>
        public string Name { get; set; } = "Assembly";

        /// <summary>
        /// The constructor leaves Steps empty, FlowDirection at BasisX and Name at "Assembly";
        /// callers fill the chain afterwards because Steps has no setter and can only be added to.
        /// </summary>
        public EquipmentAssembly() { }
    }
}
