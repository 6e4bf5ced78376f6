// Stand-in for the Revit API: MEP connectors, stored with their element in the model file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }
    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public enum FlowDirectionType { Bidirectional, In, Out }
    public enum ConnectorDomainType { Undefined }

    [Flags]
    public enum ConnectorType
    {
        Invalid = 0, End = 1, Curve = 2, Physical = 3, Reference = 4, NodeReference = 8, Logical = 16, LogicalCurve = 32, PassThru = 64,
        AnyEnd = End | Curve, AllModes = Physical | Reference | Logical | LogicalCurve | PassThru
    }

    public partial class Connector
    {
        internal readonly List<KeyValuePair<long, int>> Links = new List<KeyValuePair<long, int>>();
        internal JObject Data = new JObject();

        internal Connector(Element owner) { Owner = owner; }

        public Element Owner { get; }
        public int Id { get; internal set; }
        public XYZ Origin { get; set; }
        internal XYZ Axis { get; set; } = XYZ.BasisZ;
        public ConnectorProfileType Shape { get; internal set; } = ConnectorProfileType.Round;
        /// <summary>
        /// Radius, Width and Height read as plain stored numbers for any shape, 0 when the model
        /// file gives none, unlike Revit, which throws when Radius is read on a connector that is
        /// not round, or Width and Height on one that is not rectangular or oval.
        /// </summary>
        public double Radius { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Domain Domain { get; internal set; } = Domain.DomainUndefined;
        public ConnectorType ConnectorType { get; internal set; } = ConnectorType.End;
        public FlowDirectionType Direction { get; internal set; } = FlowDirectionType.Bidirectional;
        public double Flow => (double?)Data["flow"] ?? 0;
        public double Angle => (double?)Data["angle"] ?? 0;
        public string Description => (string)Data["description"] ?? "";
        public ConnectorManager ConnectorManager => new ConnectorManager(Owner);

        // the connector's frame: z along the outward direction
        public Transform CoordinateSystem
        {
            get
            {
                XYZ z = Axis.Normalize();
                XYZ x = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisY.CrossProduct(z).Normalize();
                var t = Transform.Identity;
                t.Origin = Origin; t.BasisZ = z; t.BasisX = x; t.BasisY = z.CrossProduct(x);
                return t;
            }
        }

        public MEPSystem MEPSystem
        {
            get
            {
                var id = ModelJson.ReadId(Data["system"]);
                return Owner.Document?.GetElement(id) as MEPSystem;
            }
        }

        public bool IsConnected => AllRefs.Size > 0;

        public ConnectorSet AllRefs
        {
            get
            {
                var set = new ConnectorSet();
                var doc = Owner.Document;
                foreach (var link in Links)
                {
                    var other = doc?.GetElement(new ElementId(link.Key));
                    var c = other?.ConnectorList.FirstOrDefault(x => x.Id == link.Value);
                    if (c != null) set.Insert(c);
                }
                return set;
            }
        }

        public bool IsConnectedTo(Connector connector) => AllRefs.Contains(connector);

        public void ConnectTo(Connector connector)
        {
            if (IsConnectedTo(connector)) return;
            Links.Add(new KeyValuePair<long, int>(connector.Owner.Id.Value, connector.Id));
            connector.Links.Add(new KeyValuePair<long, int>(Owner.Id.Value, Id));
        }

        public void DisconnectFrom(Connector connector)
        {
            Links.RemoveAll(l => l.Key == connector.Owner.Id.Value && l.Value == connector.Id);
            connector.Links.RemoveAll(l => l.Key == Owner.Id.Value && l.Value == Id);
        }

        internal static Connector FromJson(Element owner, JObject source)
        {
            var c = new Connector(owner)
            {
                Id = (int?)source["id"] ?? owner.ConnectorList.Count,
                Origin = ModelJson.ReadXYZ(source["origin"]) ?? XYZ.Zero,
                Axis = ModelJson.ReadXYZ(source["direction"]) ?? XYZ.BasisZ,
                Radius = (double?)source["radius"] ?? 0,
                Width = (double?)source["width"] ?? 0,
                Height = (double?)source["height"] ?? 0,
                Data = source["data"] as JObject ?? new JObject()
            };
            if (source["shape"] != null) c.Shape = (ConnectorProfileType)Enum.Parse(typeof(ConnectorProfileType), (string)source["shape"]);
            if (source["domain"] != null) c.Domain = (Domain)Enum.Parse(typeof(Domain), (string)source["domain"]);
            if (source["type"] != null) c.ConnectorType = (ConnectorType)Enum.Parse(typeof(ConnectorType), (string)source["type"]);
            if (source["flow"] != null) c.Direction = (FlowDirectionType)Enum.Parse(typeof(FlowDirectionType), (string)source["flow"]);
            if (source["connectedTo"] is JArray links)
                foreach (JArray link in links) c.Links.Add(new KeyValuePair<long, int>((long)link[0], (int)link[1]));
            return c;
        }

        internal JObject ToJson()
        {
            var o = new JObject
            {
                ["id"] = Id,
                ["origin"] = ModelJson.WriteXYZ(Origin),
                ["direction"] = ModelJson.WriteXYZ(Axis),
                ["shape"] = Shape.ToString(),
                ["domain"] = Domain.ToString(),
                ["type"] = ConnectorType.ToString(),
                ["flow"] = Direction.ToString()
            };
            if (Radius != 0) o["radius"] = Radius;
            if (Width != 0) o["width"] = Width;
            if (Height != 0) o["height"] = Height;
            if (Links.Count > 0) o["connectedTo"] = new JArray(Links.Select(l => new JArray(l.Key, l.Value)));
            if (Data.Count > 0) o["data"] = Data.DeepClone();
            return o;
        }
    }

    public class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _items = new List<Connector>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Connector item) => _items.Contains(item);
        public bool Insert(Connector item) { if (_items.Contains(item)) return false; _items.Add(item); return true; }
        public bool Erase(Connector item) => _items.Remove(item);
        public void Clear() => _items.Clear();
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(_items);
    }

    public class ConnectorSetIterator : IEnumerator
    {
        private readonly List<Connector> _items;
        private int _index = -1;
        internal ConnectorSetIterator(List<Connector> items) { _items = items; }
        public object Current => _items[_index];
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() { _index = -1; }
    }

    public class ConnectorManager
    {
        internal ConnectorManager(Element owner) { Owner = owner; }

        public Element Owner { get; }

        public ConnectorSet Connectors
        {
            get
            {
                var set = new ConnectorSet();
                foreach (var c in Owner.ConnectorList) set.Insert(c);
                return set;
            }
        }

        public ConnectorSet UnusedConnectors
        {
            get
            {
                var set = new ConnectorSet();
                foreach (var c in Owner.ConnectorList) if (!c.IsConnected) set.Insert(c);
                return set;
            }
        }

        public Connector Lookup(int index) => Owner.ConnectorList.FirstOrDefault(c => c.Id == index);
    }
}
