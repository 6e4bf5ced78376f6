// Stand-in for the Revit API: axis boxes.
using System;

namespace Autodesk.Revit.DB
{
    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// One flag stands for every bound and dimension here, so both arguments are ignored and
        /// setting any pair sets all six, unlike Revit, which keeps a separate flag for each of min
        /// and max in each of the three dimensions.
        /// </summary>
        public bool get_BoundEnabled(int bound, int dimension) => Enabled;
        public void set_BoundEnabled(int bound, int dimension, bool enabled) { Enabled = enabled; }
        public XYZ get_Bounds(int index) => index == 0 ? Min : Max;
        public void set_Bounds(int index, XYZ value) { if (index == 0) Min = value; else Max = value; }
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = new XYZ(Math.Min(minimumPoint.X, maximumPoint.X), Math.Min(minimumPoint.Y, maximumPoint.Y), Math.Min(minimumPoint.Z, maximumPoint.Z));
            MaximumPoint = new XYZ(Math.Max(minimumPoint.X, maximumPoint.X), Math.Max(minimumPoint.Y, maximumPoint.Y), Math.Max(minimumPoint.Z, maximumPoint.Z));
        }

        public Outline(Outline source) : this(source.MinimumPoint, source.MaximumPoint) { }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }

        public bool Contains(XYZ point, double tolerance) =>
            point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance &&
            point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance &&
            point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;

        public bool ContainsOtherOutline(Outline other, double tolerance) => Contains(other.MinimumPoint, tolerance) && Contains(other.MaximumPoint, tolerance);

        public bool Intersects(Outline other, double tolerance) =>
            MinimumPoint.X <= other.MaximumPoint.X + tolerance && MaximumPoint.X >= other.MinimumPoint.X - tolerance &&
            MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && MaximumPoint.Y >= other.MinimumPoint.Y - tolerance &&
            MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && MaximumPoint.Z >= other.MinimumPoint.Z - tolerance;

        public double GetDiagonalLength() => MinimumPoint.DistanceTo(MaximumPoint);
    }
}
