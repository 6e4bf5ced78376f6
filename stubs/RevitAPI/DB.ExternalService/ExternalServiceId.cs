// Stand-in for the Revit API: names an external service.
using System;

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        internal ExternalServiceId(Guid guid)
        {
            Guid = guid;
        }

        internal Guid Guid { get; }

        public override bool Equals(object obj) => obj is ExternalServiceId other && other.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();
    }
}
