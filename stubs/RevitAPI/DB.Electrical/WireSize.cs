// Stand-in for the Revit API: one conductor size of a wire temperature rating; diameter in feet.
namespace Autodesk.Revit.DB.Electrical
{
    public class WireSize
    {
        internal WireSize(string size, double diameter)
        {
            Size = size;
            Diameter = diameter;
        }

        public string Size { get; }
        public double Diameter { get; }
    }
}
