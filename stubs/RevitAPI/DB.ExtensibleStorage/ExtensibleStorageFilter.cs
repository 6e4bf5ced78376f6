// Stand-in for the Revit API: passes elements that carry an entity of the given schema.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class ExtensibleStorageFilter : ElementQuickFilter
    {
        private readonly Guid schemaGuid;

        public ExtensibleStorageFilter(Guid schemaGuid) : base(false)
        {
            this.schemaGuid = schemaGuid;
        }

        internal override bool Passes(Element element) => element.GetEntitySchemaGuids().Contains(schemaGuid);
    }
}
