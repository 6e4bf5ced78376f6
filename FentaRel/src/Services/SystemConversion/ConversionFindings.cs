/*
 * Phase-name constants, finding codes and finding severities for system conversion. Preflight,
 * Convert and PostPass are plain strings that name the stages. FindingCode gives every code an
 * explicit number from 0 to 35, so each code's value stays fixed regardless of member order.
 */
namespace FentaRel.Services.SystemConversion
{
    public static class ConversionPhases
    {
        public const string Preflight = "Preflight";
        public const string Convert = "Convert";
        public const string PostPass = "PostPass";
    }

    public enum FindingCode
    {
        /// <summary>
        /// NoFabConfig is 0, so a default FindingCode reads as NoFabConfig, not an unset marker.
        /// </summary>
        NoFabConfig = 0,
        NoMapping = 1,
        ServiceMissing = 2,
        ButtonMissing = 3,
        ButtonExcluded = 4,
        InlineTypeMapUnsupported = 5,
        SizeConditionMismatch = 6,
        LengthNotSpecDriven = 7,
        NoMaterialOrSpec = 8,
        InvalidDimensionsProbe = 9,
        ProbeSkipped = 10,
        UnconvertibleCategory = 11,
        FlexOrTerminalUncertain = 12,
        AlreadyFabrication = 13,
        OpenEndsPreExisting = 14,
        MultipleNetworks = 15,
        SlopedRun = 16,
        FullEngineForcedSimple = 17,
        NoMatchingSize = 18,
        HaveDifferentOffsets = 19,
        HaveOpenConnectors = 20,
        InvalidConnections = 21,
        NotAllPartsConverted = 22,
        NotConverted = 23,
        ConsumedZeroParts_RolledBack = 24,
        ValidationNoMaterial = 25,
        ValidationInvalidDimensions = 26,
        StitchUnresolved = 27,
        UniformLengthSuspect = 28,
        WorksetNotApplied = 29,
        /// <summary>
        /// These two codes refer back to the Preflight phase by name.
        /// </summary>
        ConfigChangedSincePreflight = 30,
        MappingsChangedSincePreflight = 31,
        FailedToConvert_OpenConnectors = 32,
        FailedToConvert_OffsetTransitionsOrTaps = 33,
        ExportInvalidParts = 34,
        ValidationErrors = 35,
    }

    /// <summary>
    /// Same three member names as PcagSeverity, but a separate type.
    /// </summary>
    public enum FindingSeverity { Info, Warn, Block }
}
