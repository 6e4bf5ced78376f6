using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services
{
    /// <summary>
    /// Reads and writes the FF_Type role tag (PipeRack, Strut, PipeClamp, ...) on the types of
    /// loaded families. A family carries the tag of its first type that has one; families with
    /// no tag are never offered in the role dropdowns.
    /// </summary>
    public class TypedFamilyService
    {
        private const string TypeParameter = "FF_Type";
        private readonly Document _doc;

        public TypedFamilyService(Document doc) { _doc = doc; }

        /// <summary>
        /// Names of the loaded families tagged with any of the given roles (ignoring case),
        /// sorted by name.
        /// </summary>
        public List<string> GetFamilyNamesByType(params string[] types)
        {
            var wanted = new HashSet<string>(types ?? new string[0], StringComparer.OrdinalIgnoreCase);
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Where(f => !string.IsNullOrEmpty(f.Name))
                .Where(f => { var tag = ReadFentaRelType(f); return tag != null && wanted.Contains(tag); })
                .Select(f => f.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Families tagged as pipe, duct or conduit clamps.
        /// </summary>
        public List<string> GetClampFamilies()
        {
            return GetFamilyNamesByType(FentaRelType.PipeClamp, FentaRelType.DuctClamp, FentaRelType.ConduitClamp);
        }

        /// <summary>
        /// The family's role tag, or null when none of its types carries one.
        /// </summary>
        public string ReadFentaRelType(Family family)
        {
            if (family == null) return null;
            foreach (var id in family.GetFamilySymbolIds())
            {
                var value = FFParamCompat.GetFF(_doc.GetElement(id), TypeParameter)?.AsString();
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return null;
        }

        /// <summary>
        /// Writes the role tag on every type of the family that has a writable FF_Type parameter
        /// and returns how many were written. Needs the caller's open transaction.
        /// </summary>
        public int StampFentaRelType(Family family, string type)
        {
            if (family == null) return 0;
            int stamped = 0;
            foreach (var id in family.GetFamilySymbolIds())
            {
                var parameter = FFParamCompat.GetFF(_doc.GetElement(id), TypeParameter);
                if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String) continue;
                if (parameter.Set(type ?? "")) stamped++;
            }
            return stamped;
        }
    }
}
