/*
 * Provides helpers and small private holder types for HangerService: exclusion zones along a run
 * from the wall check, a test for whether a run needs supports, record types for chain positions,
 * alternate hosts, rod clearance, host connections and run-end walks, and a scope that owns and
 * releases the progress reporter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.IO;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Hangers;

namespace FentaRel.Services
{
    public partial class HangerService
    {
        /// <summary>
        /// With no wall check this returns an empty list, not null. Otherwise the element's
        /// location must be a LocationCurve whose curve is a Line, or the casts throw.
        /// </summary>
        private List<(double entry, double exit)> GetRunZones(Element element) =>
            _wallCheck == null
                ? new List<(double, double)>()
                : _wallCheck.GetRunExclusionZones((Line)((LocationCurve)element.Location).Curve);

        /// <summary>
        /// True when either zone lookup returns anything non-null, whatever it contains.
        /// </summary>
        private bool RunNeedsRevitSupports(Element element) =>
            SolidRodZones(element) != null || BeamZones(element) != null;

        private sealed class ChainPosition
        {
            public int Index;
            public int ChainLength;
            public int StartJointNumber;
            public int EndJointNumber;
        }

        private sealed class AlternateHost
        {
            internal Element Host;
            internal Line Line;
            internal HangerRule Rule;
            internal double Nominal;
            internal bool WantsDeck;
            internal HangerWholeRunLayout.Piece Piece;
            internal List<(double entry, double exit)> Zones;
            internal List<(double entry, double exit)> Beams;
            internal RodClearance Clearance;
            internal LinkedFabAvoidanceChecker.Scoped Scoped;
        }

        private sealed class PlacementCancelled : Exception { }

        private sealed class ProgressScope : IDisposable
        {
            private readonly HangerService _owner;
            internal ProgressScope(HangerService owner) { _owner = owner; }

            public void Report(int runsDone, int placed) => _owner._progress?.Report(runsDone, placed);

            /// <summary>
            /// Detaches the reporter from the owner before disposing it, so any later Report call
            /// hits the null check instead of a disposed object.
            /// </summary>
            public void Dispose()
            {
                var progress = _owner._progress;
                _owner._progress = null;
                progress?.Dispose();
            }
        }

        private sealed class HostConnectionState
        {
            internal int ConnectorId;
            internal XYZ Origin;
            internal string Mates;
        }

        private sealed class RodClearance
        {
            internal LinkedFabAvoidanceChecker.Scoped Scoped;
            /// <summary>
            /// Initialised empty, so a new instance never holds a null zone list.
            /// </summary>
            internal List<(double entry, double exit)> Zones = new List<(double, double)>();
        }

        private sealed class RunEndWalk
        {
            internal Element Straight;
            internal long Elbow;
            internal double Path;
            internal Element OtherArm;
            internal XYZ OtherArmStart;
        }
    }
}
