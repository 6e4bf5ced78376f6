// Stand-in for the Revit API: the project's conduit size standards, read from the model file's "conduitSizes" section.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>
    /// The sizes are read-only in this stub, whereas Revit's ConduitSizeSettings can also add and
    /// remove sizes.
    /// </summary>
    public class ConduitSizeSettings : IEnumerable<KeyValuePair<string, ConduitSizes>>
    {
        private readonly JObject standards;

        private ConduitSizeSettings(JObject standards)
        {
            this.standards = standards;
        }

        public static ConduitSizeSettings GetConduitSizeSettings(Document document) =>
            new ConduitSizeSettings(document.Info["conduitSizes"] as JObject ?? new JObject());

        public IEnumerator<KeyValuePair<string, ConduitSizes>> GetEnumerator() =>
            standards.Properties()
                .Select(standard => new KeyValuePair<string, ConduitSizes>(standard.Name, new ConduitSizes(standard.Value as JArray ?? new JArray())))
                .GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConduitSizes : IEnumerable<ConduitSize>
    {
        private readonly JArray sizes;

        internal ConduitSizes(JArray sizes)
        {
            this.sizes = sizes;
        }

        public IEnumerator<ConduitSize> GetEnumerator() =>
            sizes.OfType<JObject>().Select(size => new ConduitSize(size)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // One size of a standard; diameters in feet.
    public class ConduitSize
    {
        internal ConduitSize(JObject size)
        {
            NominalDiameter = (double?)size["nominal"] ?? 0;
            InnerDiameter = (double?)size["inner"] ?? 0;
            OuterDiameter = (double?)size["outer"] ?? 0;
            UsedInSizing = (bool?)size["usedInSizing"] ?? true;
            UsedInSizeLists = (bool?)size["usedInSizeLists"] ?? true;
        }

        public double NominalDiameter { get; }
        public double InnerDiameter { get; }
        public double OuterDiameter { get; }
        public bool UsedInSizing { get; }
        public bool UsedInSizeLists { get; }
    }
}
