/*
 * Resolves the nominal pipe size in inches for a solid clevis hanger host. Native Pipe hosts go
 * straight to HangerShapeResolver. Fabrication parts instead pass through ReadFabrication, which
 * checks category, application version, straight level geometry, insulation, one Diameter
 * dimension, two round end connectors and three positive parameters, then lets SolidHangerPolicy
 * pick a verified nominal. Each failed check throws InvalidOperationException with a message for
 * the user, so callers get either a complete FabricationSize or an exception.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace FentaRel.Services.Hangers
{
    internal static class SolidHangerHost
    {
        private static void Need(bool valid, string message)
        {
            if (!valid) throw new InvalidOperationException(message);
        }
        /// <summary>
        /// Reads a double parameter held in feet and returns it in inches, so a stored 0.5 becomes
        /// 6.0; it throws if the parameter is absent, not a double, non-finite, zero or negative.
        /// </summary>
        private static double RequiredInches(FabricationPart part, BuiltInParameter builtIn)
        {
            var parameter = part.get_Parameter(builtIn);
            Need(parameter != null && parameter.StorageType == StorageType.Double,
                "The fabrication pipe is missing its native " + builtIn + " measurement. Select a pipe with verified nominal and physical diameter data.");
            var inches = parameter.AsDouble() * 12.0;
            Need(SolidHangerPolicy.Finite(inches) && inches > 0,
                "The fabrication pipe has an invalid native " + builtIn + " measurement.");
            return inches;
        }
        internal static FabricationSize ReadFabrication(FabricationPart part)
        {
            Need(part?.Category?.Id.Value == (long)BuiltInCategory.OST_FabricationPipework,
                "Select fabrication pipework for this solid clevis rule.");
            Need(SolidHangerPolicy.FabricationYearQualified(part.Document.Application.VersionNumber),
                "Solid clevis placement on fabrication pipe is qualified for Revit 2025 and 2026. Use a loaded fabrication hanger in Revit 2024 until its native host test is qualified.");
            Need(part.IsAStraight() && part.Location is LocationCurve curve && curve.Curve is Line,
                "A straight fabrication pipe with a Line location is required for this solid clevis.");
            // A Line's Direction is unit length, so a Z component under 1e-5 counts as level and
            // any larger slope is rejected.
            Need(Math.Abs(((Line)((LocationCurve)part.Location).Curve).Direction.Z) < 1e-5,
                "The solid clevis catalog currently supports horizontal fabrication pipe. Select a dedicated sloped or riser support.");
            bool insulated;
            double requestedInsulation;
            // Regeneration failures are rethrown unchanged so they are not reported as an
            // insulation problem; any other failure becomes a check exception that keeps the
            // original as its inner exception.
            try { insulated = part.HasInsulation; requestedInsulation = part.InsulationThickness; }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex) { throw new InvalidOperationException("The fabrication pipe's insulation state could not be verified. Use a support with a verified insulation opening.", ex); }
            var insulationThickness = SolidHangerPolicy.VerifiedInsulationThickness(insulated, requestedInsulation);
            // The name match ignores case; both zero and several matches are rejected by the next
            // check.
            var diameters = part.GetDimensions().Where(x => string.Equals(x.Name, "Diameter", StringComparison.OrdinalIgnoreCase)).ToList();
            Need(diameters.Count == 1, "The fabrication pipe needs one unambiguous native Diameter dimension before a solid hanger can be selected.");
            var connectors = part.ConnectorManager?.Connectors;
            Need(connectors != null, "The fabrication pipe's end connector sizes could not be verified.");
            // Only End connectors are counted, so other connector types on the part do not affect
            // the count of two.
            var round = connectors.Cast<Connector>().Where(x => x.ConnectorType == ConnectorType.End).ToList();
            Need(round.Count == 2 && round.All(x => x.Shape == ConnectorProfileType.Round), "The fabrication pipe requires exactly two round end connectors with matching nominal sizes.");
            const BuiltInParameter fractional = unchecked((BuiltInParameter)(-1140912L));
            const BuiltInParameter nominal = unchecked((BuiltInParameter)(-1140933L));
            const BuiltInParameter outside = unchecked((BuiltInParameter)(-1140238L));
            var fractionalInches = RequiredInches(part, fractional);
            var nominalInches = RequiredInches(part, nominal);
            var outsideInches = RequiredInches(part, outside);
            // Connector radius is in feet, so multiplying by 24 gives the diameter in inches; a
            // radius of 1/12 ft becomes 2.0.
            var connectorDiameters = round.Select(x => x.Radius * 24).ToArray();
            // The Diameter dimension value is also converted from feet to inches before the policy
            // compares the readings.
            var selected = SolidHangerPolicy.VerifiedFabricationNominal(
                fractionalInches, nominalInches, part.GetDimensionValue(diameters[0]) * 12, connectorDiameters, outsideInches);
            // Insulation thickness stays in feet, unlike the two inch fields beside it.
            return new FabricationSize { NominalInches = selected, OutsideDiameterInches = outsideInches, InsulationThicknessFeet = insulationThickness };
        }

        internal static double NominalInches(Element host)
        {
            // Fabrication parts are tested first, so they never reach the Pipe check or the native
            // resolver.
            if (host is FabricationPart part) return ReadFabrication(part).NominalInches;
            Need(host is Pipe, "The solid clevis catalog supports native Pipe and qualified straight fabrication pipework.");
            return HangerShapeResolver.GetNominalSizeInches(host);
        }
        internal sealed class FabricationSize { internal double NominalInches, OutsideDiameterInches, InsulationThicknessFeet; }
    }
}
