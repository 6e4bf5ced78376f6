/*
 * Standalone enums shared across services. Several assign explicit numbers, so each member's value
 * stays fixed.
 */
namespace FentaRel.Services
{
    public enum ConnectorRole { Suction, Discharge, Other }

    /// <summary>
    /// The three point classes of DBSCAN clustering.
    /// </summary>
    public enum DbscanPointType { Noise, Core, Border }

    /// <summary>
    /// Unknown is 0, so an unset stage defaults to it.
    /// </summary>
    public enum DimFailStage
    {
        Unknown = 0,
        NoTargets = 1,
        NoDatums = 2,
        NoDatumsForDirection = 3,
        NoPartReferences = 4,
        RevitRejectedAll = 5,
        AlreadyDimensioned = 6,
    }

    public enum ElevationReference { Centerline, FlatTop, FlatBottom }

    public enum FittingOrientation { Default, Top, Bottom, Left, Right }

    public enum RfaTypeMatch { Select, Auto }

    /// <summary>
    /// Invalid is numbered 3, after the three real choices.
    /// </summary>
    internal enum RoutingHangerChoice
    {
        AutomaticRowService = 0,
        AutomaticSelectedService = 1,
        ExplicitButton = 2,
        Invalid = 3,
    }

    public enum RunNormTarget { LowestInRun, HighestInRun, AverageOfRun }

    public enum SuggestionConfidence { None, Low, Medium, High }

    internal enum WallPlaneKind
    {
        WallCenter = 0,
        CoreCenter = 1,
        FinishExterior = 2,
        FinishInterior = 3,
        CoreExterior = 4,
        CoreInterior = 5,
    }
}
