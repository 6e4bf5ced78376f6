/*
 * Pure enums and string constants for the PCAG movement rules, with no Revit or ViewModel
 * dependency. They cover severities, specialty kinds, a numbered system tier, segment and edge
 * kinds, and dotted rule IDs.
 */
namespace FentaRel.Pcag
{
    /// <summary>
    /// PCAG / movement-rule contracts. PURE C# contracts (no Revit / ViewModel).
    /// </summary>
    public enum PcagSeverity { Info, Warn, Block }

    public enum PcagSpecialtyKind { None, MedGas, LabWaste, RoDi, FuelGas }

    /// <summary>System priority tier.</summary>
    public enum PcagSystemTier
    {
        /// <summary>
        /// Unknown is 0, so a default-initialised tier reads as Unknown. The explicit numbers 1 to
        /// 10 stay the same even if members are reordered.
        /// </summary>
        Unknown = 0,
        Structure = 1,
        ArchitecturalLifeSafety = 2,
        DuctMain = 3,
        HydronicMain = 4,
        SanitaryVent = 5,
        FireProtection = 6,
        ElectricalPower = 7,
        LowVoltage = 8,
        SpecialtyPlumbing = 9,
        DomesticWater = 10,
    }

    public enum PcagSegmentKind { Unknown, Main, Branch }
    public enum PcagEdgeKind { Connector, HostedOn, LogicalSystem, InsulatedBy, FabricationServiceMember, FabricationConnectorMismatch, FabricationDesignSeam }

    /// <summary>Constant movement-rule IDs.</summary>
    public static class PcagMovementRules
    {
        /// <summary>
        /// These string values are the rule identifiers. R1 to R5 are numbered movement rules, and
        /// Escalate stands apart from them.
        /// </summary>
        public const string R1Priority = "R1.PRIORITY_ORDER";
        public const string R2CodeGeometry = "R2.CODE_DRIVEN_GEOMETRY";
        public const string R3FixedEquip = "R3.FIXED_EQUIPMENT";
        public const string R4BranchFirst = "R4.BRANCH_BEFORE_MAIN";
        public const string R5LeastRework = "R5.LEAST_REWORK";
        public const string Escalate = "ESCALATE.COORDINATION";
    }
}
