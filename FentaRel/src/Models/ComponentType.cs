/*
 * Component types serialized by StringEnumConverter, so JSON stores member names rather than
 * numbers. Reordering members leaves stored data intact, but renaming one means JSON holding the
 * old name no longer reads back.
 */
namespace FentaRel.Models
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    /// <summary>
    /// Type of piping component that can be tapped.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ComponentType
    {
        Pipe,
        ButterflyValve,
        GateValve,
        BallValve,
        CheckValve,
        ControlValve,
        Strainer,
        FlexConnector,
        Flange,
        Union,
        TemperatureSensor,
        PressureGauge,
        FlowSwitch,
        FlowMeter,
        SuctionDiffuser,
        BalancingValve,
        AirSeparator,
        TripleDutyValve,
        PressureReducingValve,
        ExpansionTank,
        Damper,
        Equipment
    }
}
