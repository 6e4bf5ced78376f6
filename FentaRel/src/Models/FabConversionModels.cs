using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Models
{
    /// <summary>
    /// Per-connector data scraped from a Revit MEP element's ConnectorManager.
    /// </summary>
    public class SourceConnectorData
    {
        public int Index { get; set; }
        public ConnectorProfileType Shape { get; set; }
        public double Width { get; set; }            // feet (rect/oval)
        public double Height { get; set; }           // feet (rect/oval)
        public double Radius { get; set; }           // feet (round/oval)
        public XYZ Origin { get; set; }              // feet, world
        public XYZ Direction { get; set; }           // unit vector in element's forward direction
        /// <summary>
        /// Derived from Radius alone; for a rectangular connector with Radius 0 it returns 0.
        /// Example: Radius 0.25 ft gives 0.5 ft.
        /// </summary>
        public double DiameterFeet => Radius * 2;    // for round/oval convenience
    }

    /// <summary>
    /// Mutable working context passed through the conversion pipeline.
    /// Each stage reads + writes what it needs and updates
    /// CanCommitToRevit / Warnings / FailureStage as appropriate.
    /// </summary>
    public class FabConversionContext
    {
        public ElementId SourceElementId { get; set; }
        public string SourceCategory { get; set; }
        public string SourceFamilyName { get; set; }
        public string SourceTypeName { get; set; }
        public double AngleDegrees { get; set; }
        public string SystemType { get; set; }

        public XYZ Origin { get; set; }              // user-picked target point
        public Transform Orientation { get; set; }
        public ElementId LevelId { get; set; }

        public PartMapping Mapping { get; set; }
        /// <summary>
        /// Resolved target shape. <c>-1</c> (any shape) until set.
        /// </summary>
        public ConnectorProfileType Shape { get; set; } = (ConnectorProfileType)(-1);
        public IList<SourceConnectorData> SourceConnectors { get; set; } = new List<SourceConnectorData>();
        public Dictionary<string, double> DimensionalParameters { get; set; } = new Dictionary<string, double>();

        /// <summary>Currently-selected catalog entry; updated as the cascade progresses.</summary>
        public int TargetServiceId { get; set; }
        public string TargetSpecName { get; set; }
        public int TargetCid { get; set; }
        public string TargetItmPath { get; set; }
        public FabricationServiceButton TargetButton { get; set; }

        public List<FabConnectorAssignment> TargetConnectors { get; set; } = new List<FabConnectorAssignment>();

        /// <summary>
        /// Diagnostic: connector index on the target button.
        /// </summary>
        public int BestCondition { get; set; }

        /// <summary>
        /// Resolved SpecName blob + individual pipeSpecProperties for the target part.
        /// </summary>
        public FabSpecInfo Spec { get; set; } = new FabSpecInfo();

        /// <summary>Centerline length in feet.</summary>
        public double CenterlineLength { get; set; }

        /// <summary>Pattern group key for repeated-place cache hits.</summary>
        public string PatternGroup { get; set; } = "";

        public string CurrentStageName { get; set; } = "";
        public string FailureStage { get; set; } = "";

        public List<string> Warnings { get; set; } = new List<string>();
        public bool CanCommitToRevit { get; set; } = true;

        public PipelineSettings Settings { get; set; } = new PipelineSettings();

        /// <summary>
        /// The first warning records the current stage as FailureStage, and later warnings keep it.
        /// Any warning blocks the commit.
        /// </summary>
        public void AddWarning(string msg)
        {
            Warnings.Add(msg);
            // Checked before CanCommitToRevit is cleared below, so only the first failing stage is
            // recorded; reordering these lines would lose that stage.
            if (CanCommitToRevit && string.IsNullOrEmpty(FailureStage))
                FailureStage = CurrentStageName;
            CanCommitToRevit = false;
        }

        /// <summary>
        /// Notes share the Warnings list with the "[info] " prefix but leave CanCommitToRevit and
        /// FailureStage alone.
        /// </summary>
        public void AddNote(string msg)
        {
            Warnings.Add("[info] " + msg);
        }

        /// <summary>Final result element id (fab part) on success.</summary>
        public ElementId ResultElementId { get; set; }
        public bool WasCommitted { get; set; }
    }

    public class FabConnectorAssignment
    {
        public int PartConnectorIndex { get; set; }
        public int ConnectorDbIndex { get; set; }
        public string ConnectorName { get; set; }
        public bool ExistsInRevit { get; set; }
    }

    public class FabSpecInfo
    {
        public string Gauge { get; set; } = "";
        public string Material { get; set; } = "";
        public string Seam { get; set; } = "";
        public string Joint { get; set; } = "";
        public string Insulation { get; set; } = "";
        public bool IsResolved { get; set; }
    }
}
