// Stand-in for the Revit API: an electrical circuit; its ratings are parameters kept in the model file.
using System;

namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalSystem : MEPSystem
    {
        protected ElectricalSystem()
        {
        }

        public CircuitType CircuitType => Data["circuitType"] == null
            ? CircuitType.Circuit
            : (CircuitType)Enum.Parse(typeof(CircuitType), (string)Data["circuitType"]);

        public ElectricalSystemType SystemType => Data["systemType"] == null
            ? ElectricalSystemType.UndefinedSystemType
            : (ElectricalSystemType)Enum.Parse(typeof(ElectricalSystemType), (string)Data["systemType"]);

        public double Voltage => get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE)?.AsDouble() ?? 0;

        public int PolesNumber => get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES)?.AsInteger() ?? 0;

        public string LoadClassifications => get_Parameter(BuiltInParameter.RBS_ELEC_LOAD_CLASSIFICATION)?.AsString() ?? "";

        /// <summary>
        /// This stub reads a stored number, or 0 when it is missing, whereas Revit computes the
        /// apparent load from the circuit's loads.
        /// </summary>
        public double ApparentLoad => (double?)Data["apparentLoad"] ?? 0;
    }
}
