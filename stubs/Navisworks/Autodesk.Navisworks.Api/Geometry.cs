// Stand-in for Navisworks' Autodesk.Navisworks.Api points and boxes: plain double maths.
namespace Autodesk.Navisworks.Api
{
    public class Point3D
    {
        /// <summary>
        /// The constructor is internal here, so only the stub itself builds points. In the
        /// Navisworks API, Point3D, Vector3D and BoundingBox3D have public constructors that any
        /// caller can use.
        /// </summary>
        internal Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class Vector3D
    {
        internal Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class BoundingBox3D
    {
        internal static readonly BoundingBox3D Empty = new BoundingBox3D(new Point3D(1, 1, 1), new Point3D(0, 0, 0));

        internal BoundingBox3D(Point3D min, Point3D max)
        {
            Min = min;
            Max = max;
        }

        public Point3D Min { get; }
        public Point3D Max { get; }

        public bool IsEmpty => Min.X > Max.X || Min.Y > Max.Y || Min.Z > Max.Z;

        public Vector3D Size => IsEmpty ? new Vector3D(0, 0, 0) : new Vector3D(Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z);

        /// <summary>The box round a flat x,y,z list; Empty when the list is empty.</summary>
        internal static BoundingBox3D Around(System.Collections.Generic.IEnumerable<double[]> coordinateLists)
        {
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] hi = { double.MinValue, double.MinValue, double.MinValue };
            bool any = false;
            foreach (var list in coordinateLists)
            {
                for (int i = 0; i + 2 < list.Length; i += 3)
                {
                    any = true;
                    for (int k = 0; k < 3; k++)
                    {
                        if (list[i + k] < lo[k]) lo[k] = list[i + k];
                        if (list[i + k] > hi[k]) hi[k] = list[i + k];
                    }
                }
            }
            return any ? new BoundingBox3D(new Point3D(lo[0], lo[1], lo[2]), new Point3D(hi[0], hi[1], hi[2])) : Empty;
        }
    }

    /// <summary>An item's own triangles.</summary>
    public class ModelGeometry
    {
        private readonly ModelItem _item;

        internal ModelGeometry(ModelItem item) { _item = item; }

        public BoundingBox3D BoundingBox => BoundingBox3D.Around(new[] { _item.Triangles });
    }
}
