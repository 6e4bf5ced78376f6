using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// A wall band that a run of members parallels: which world axis it follows,
    /// the world coordinate of its centerline, and the references found for it.
    /// </summary>
    internal sealed class WallPlane
    {
        /// <summary>
        /// The world axis this band follows.
        /// </summary>
        internal WallPlaneKind Kind;
        /// <summary>
        /// World coordinate of the centerline, in feet.
        /// </summary>
        internal double Offset;
        internal bool Certain;

        /// <summary>
        /// References collected for this band; starts empty.
        /// </summary>
        internal List<Reference> Candidates = new List<Reference>();
    }
}
