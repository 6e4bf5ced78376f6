/*
 * Converts a feet coordinate to metres measured from an origin, returned as float.
 */
namespace FentaRel.Services
{
    internal static class BeaconCoordinates
    {
        internal static float RelativeMeters(double feet, double originFeet)
        {
            return (float)((feet - originFeet) * 0.3048);
        }
    }
}
