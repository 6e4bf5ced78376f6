/*
 * Collects connector data from Revit MEP elements and loaded family types into serializable
 * records, and appends them as a session to a JSON file. DumpElements maps placed elements through
 * BuildEntryForElement, which picks a connector manager by element kind. ScanLoadedFamilySymbols
 * places a throwaway instance of each matching family type in its own transaction, reads it, then
 * rolls back. Both paths end in ReadConnectors, which reads each connector property separately so
 * one failing property blanks only its own field. Callers wrap the entries in a SessionDto and
 * pass it to AppendSession, which merges it into the sessions the file already holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json;

namespace FentaRel.Services
{
    /// <summary>
    /// Diagnostic dump of every Revit connector on existing fabrication parts,
    /// loaded-but-never-placed family instances, and fabrication catalog items.
    /// Results are written to <c>connector_dump.json</c> in the user data folder
    /// and appended to a persistent /sessions array.
    ///
    /// Safe to run any time — does not modify the document (temp instances are
    /// rolled back).
    /// </summary>
    public class ConnectorDiagnosticService
    {
        /// <summary>
        /// The only state the service keeps; element lookups, collectors and temporary instances
        /// all go through this document.
        /// </summary>
        private readonly Document _doc;

        public ConnectorDiagnosticService(Document doc)
        {
            _doc = doc;
        }

        /// <summary>Default output path.</summary>
        public static string DefaultJsonPath =>
            Path.Combine(App.UserDataDir, "connector_dump.json");

        // ---------------------------------------------------------------
        // Walk an existing element list, returning per-element connector dump.
        // ---------------------------------------------------------------
        public List<ConnectorEntryDto> DumpElements(IList<Element> elements)
        {
            var result = new List<ConnectorEntryDto>();
            // A null list yields an empty result rather than an exception.
            if (elements == null) return result;

            foreach (Element el in elements)
            {
                var entry = BuildEntryForElement(el);
                // Elements without any connector manager come back as null and are dropped, so the
                // result can be shorter than the input.
                if (entry != null) result.Add(entry);
            }
            return result;
        }

        // ---------------------------------------------------------------
        // Walk loaded FamilySymbols (no instances). Temp-instance via Transaction
        // so we can enumerate connectors, then roll back.
        // ---------------------------------------------------------------
        public List<ConnectorEntryDto> ScanLoadedFamilySymbols(
            IEnumerable<BuiltInCategory> categories)
        {
            // Categories are compared as integers, so a type matches when its category's built-in
            // value is in this set; types with no category are excluded below.
            var bicSet = new HashSet<int>(categories.Select(c => (int)c));
            var results = new List<ConnectorEntryDto>();

            var symbols = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(s => s.Category != null && bicSet.Contains((int)s.Category.BuiltInCategory))
                .ToList();

            // Need a level to host a temp instance; pick any valid one.
            var level = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .FirstOrDefault();
            // Instances are hosted on the lowest-elevation level; a document with no level returns
            // an empty list and scans no type at all.
            if (level == null) return results;

            foreach (var sym in symbols)
            {
                // Each type gets its own transaction, so one failed placement cannot affect the
                // others and every temporary change is undone per type.
                using (var t = new Transaction(_doc, "ConnectorDiag temp instance"))
                {
                    t.Start();
                    FamilyInstance fi = null;
                    try
                    {
                        // Placement needs an active type; the activation happens inside the
                        // transaction and is reverted by the rollback with everything else.
                        if (!sym.IsActive) sym.Activate();
                        fi = _doc.Create.NewFamilyInstance(
                            XYZ.Zero, sym, level, StructuralType.NonStructural);
                        if (fi != null)
                        {
                            // Connectors must be read now, while the temporary instance still
                            // exists; after the rollback its data is gone.
                            var entry = BuildEntryForFamilyInstance(fi, sym);
                            entry.OwnerKind = "Symbol";
                            // The instance id is replaced by the type id, because the instance id
                            // no longer points at anything once the transaction is rolled back.
                            entry.OwnerId = sym.Id.Value;
                            results.Add(entry);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed placement still produces a record, with an empty connector list
                        // and the exception message in Error, so every matching type appears in
                        // the output.
                        results.Add(new ConnectorEntryDto
                        {
                            OwnerKind = "Symbol",
                            OwnerId = sym.Id.Value,
                            Category = sym.Category?.Name,
                            FamilyName = sym.Family?.Name,
                            TypeName = sym.Name,
                            Error = "Temp-instance failed: " + ex.Message,
                            Connectors = new List<ConnectorDto>()
                        });
                    }
                    finally
                    {
                        // Rollback runs whether or not placement succeeded; its own failure is
                        // swallowed so the loop continues with the next type.
                        try { t.RollBack(); } catch { /* tx already concluded */ }
                    }
                }
            }

            return results;
        }

        // ---------------------------------------------------------------
        // Append current session results to the JSON file on disk.
        // ---------------------------------------------------------------
        public void AppendSession(SessionDto session, string filePath = null)
        {
            // With no path given, the file in the user data folder is used.
            string path = filePath ?? DefaultJsonPath;
            string dir = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so creation is skipped and the file is
            // written relative to the working directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            DumpFileDto doc = null;
            if (File.Exists(path))
            {
                try
                {
                    string existing = File.ReadAllText(path);
                    // An empty or whitespace-only file counts as no prior sessions.
                    if (!string.IsNullOrWhiteSpace(existing))
                        doc = JsonConvert.DeserializeObject<DumpFileDto>(existing);
                }
                catch { /* fall through and start fresh */ }
            }
            // If the file was missing, empty or could not be parsed, a new container is used, so
            // the rewrite below keeps only the current session.
            if (doc == null) doc = new DumpFileDto();
            // Covers a file whose Sessions value deserialized as null.
            if (doc.Sessions == null) doc.Sessions = new List<SessionDto>();
            doc.Sessions.Add(session);

            string json = JsonConvert.SerializeObject(doc, Formatting.Indented);
            // The whole file is rewritten, not appended to; the earlier sessions survive only
            // because they were read back above.
            File.WriteAllText(path, json);
        }

        // ---------------------------------------------------------------
        // Extract ConnectorManager from a placed element.
        // Fab placed instances expose MEPModel; parts/curves are Element subclasses.
        // ---------------------------------------------------------------
        private ConnectorEntryDto BuildEntryForElement(Element el)
        {
            if (el == null) return null;

            ConnectorManager cm = null;
            string ownerKind = "Element";

            // Order matters: fabrication parts are tested first, family instances reach connectors
            // through their MEP model, and MEP curves hold a manager directly.
            if (el is FabricationPart part)
            {
                cm = part.ConnectorManager;
                ownerKind = "FabricationPart";
            }
            else if (el is FamilyInstance fi)
            {
                cm = fi.MEPModel?.ConnectorManager;
                ownerKind = "FamilyInstance";
            }
            else if (el is MEPCurve curve)
            {
                cm = curve.ConnectorManager;
                ownerKind = "MEPCurve";
            }

            // Elements of any other kind, and family instances without an MEP model, produce no
            // entry.
            if (cm == null) return null;

            // FamilyName is the family name for family instances, the service name for fabrication
            // parts, and null for MEP curves; TypeName comes from the symbol or from the element's
            // type id.
            var entry = new ConnectorEntryDto
            {
                OwnerKind = ownerKind,
                OwnerId = el.Id.Value,
                Category = el.Category?.Name,
                FamilyName = (el as FamilyInstance)?.Symbol?.Family?.Name
                             ?? (el as FabricationPart)?.ServiceName,
                TypeName = el is FamilyInstance
                           ? (el as FamilyInstance).Symbol?.Name
                           : _doc.GetElement(el.GetTypeId())?.Name,
                Connectors = ReadConnectors(cm)
            };
            return entry;
        }

        /// <summary>
        /// Builds the record for a temporary instance from its family type, because the instance is
        /// about to be discarded; ReadConnectors returns an empty list when the instance has no MEP
        /// model.
        /// </summary>
        private ConnectorEntryDto BuildEntryForFamilyInstance(FamilyInstance fi, FamilySymbol sym)
        {
            return new ConnectorEntryDto
            {
                OwnerKind = "FamilyInstance",
                OwnerId = fi.Id.Value,
                Category = sym.Category?.Name,
                FamilyName = sym.Family?.Name,
                TypeName = sym.Name,
                Connectors = ReadConnectors(fi.MEPModel?.ConnectorManager)
            };
        }

        /// <summary>
        /// Turns each connector into a ConnectorDto. Every property read is wrapped on its own, so
        /// a failure leaves that field at its default while the others are still filled.
        /// </summary>
        private static List<ConnectorDto> ReadConnectors(ConnectorManager cm)
        {
            var list = new List<ConnectorDto>();
            if (cm == null) return list;

            int i = 0;
            foreach (Connector c in cm.Connectors)
            {
                // Index follows the manager's enumeration order, starting at zero.
                var dto = new ConnectorDto { Index = i++ };
                // Only a failed connector-type read records its message; the other failing reads
                // leave nothing behind.
                try { dto.Type = c.ConnectorType.ToString(); } catch (Exception ex) { dto.TypeError = ex.Message; }
                try { dto.Domain = c.Domain.ToString(); } catch { /* rare API quirks */ }
                try { dto.Shape = c.Shape.ToString(); } catch { }
                // A failed direction read is marked with a placeholder string instead of staying
                // null.
                try { dto.Direction = c.Direction.ToString(); } catch { dto.Direction = "(unavailable)"; }
                try { dto.Description = c.Description; } catch { }
                try
                {
                    XYZ o = c.Origin;
                    dto.Origin = new XyzDto { X = o.X, Y = o.Y, Z = o.Z };
                }
                catch { /* rare API quirks */ }
                try
                {
                    // Only the Z axis of the connector's coordinate system is kept.
                    var basisZ = c.CoordinateSystem.BasisZ;
                    dto.BasisZ = new XyzDto { X = basisZ.X, Y = basisZ.Y, Z = basisZ.Z };
                }
                catch { /* optional */ }
                // Radius, Width and Height each stay null when the read throws, so their presence
                // tells which shape data the connector actually provided.
                try { dto.Radius = c.Radius; } catch { /* non-round connectors lack Radius */ }
                try { dto.Width = c.Width; } catch { }
                try { dto.Height = c.Height; } catch { }
                // Diameter is derived only when a radius was read, converting feet to inches: a
                // radius of 0.25 ft gives 0.5 ft, which times 12 is 6 inches.
                if (dto.Radius.HasValue)
                    dto.DiameterInches = (dto.Radius.Value * 2.0) * 12.0;   // ft → in
                try { dto.IsConnected = c.IsConnected; } catch { }
                // A null reference set counts as zero.
                try { dto.AllRefsCount = c.AllRefs?.Size ?? 0; } catch { }

                list.Add(dto);
            }
            return list;
        }

        // ----------------------- DTO classes -----------------------

        public class DumpFileDto
        {
            /// <summary>
            /// The file's top-level container; AppendSession adds one session per call.
            /// </summary>
            public List<SessionDto> Sessions { get; set; } = new List<SessionDto>();
        }

        public class SessionDto
        {
            public string Timestamp { get; set; }
            public string DocPath { get; set; }
            public string DocTitle { get; set; }
            public string Mode { get; set; }
            /// <summary>
            /// Session fields are set by the caller; this service fills only the entries.
            /// </summary>
            public List<ConnectorEntryDto> Entries { get; set; } = new List<ConnectorEntryDto>();
        }

        public class ConnectorEntryDto
        {
            public string OwnerKind { get; set; }   // FabricationPart | FamilyInstance | MEPCurve | Symbol
            /// <summary>
            /// For Symbol entries this is the family type id, for all others the element id.
            /// </summary>
            public long OwnerId { get; set; }
            public string Category { get; set; }
            public string FamilyName { get; set; }
            public string TypeName { get; set; }
            /// <summary>
            /// Set only when a temporary instance could not be created.
            /// </summary>
            public string Error { get; set; }
            public List<ConnectorDto> Connectors { get; set; }
        }

        public class ConnectorDto
        {
            public int Index { get; set; }
            public string Type { get; set; }
            public string TypeError { get; set; }
            public string Domain { get; set; }
            public string Direction { get; set; }
            public string Shape { get; set; }
            public string Description { get; set; }
            public XyzDto Origin { get; set; }
            public XyzDto BasisZ { get; set; }
            public double? Radius { get; set; }
            public double? Width { get; set; }
            public double? Height { get; set; }
            /// <summary>
            /// Derived from Radius, so it is null whenever Radius is null.
            /// </summary>
            public double? DiameterInches { get; set; }
            public bool IsConnected { get; set; }
            public int AllRefsCount { get; set; }
        }

        public class XyzDto
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }
    }
}
