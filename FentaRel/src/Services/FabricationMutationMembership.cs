/*
 * Checks that a fabrication part can have its geometry changed, and throws
 * InvalidOperationException with a user-facing message when it cannot. The checks run in a fixed
 * order: the element is gone or invalid, then it is pinned, then it is in a model group or
 * assembly, then it has a non-blank spool or kit parameter.
 */
using Autodesk.Revit.DB;
using System;

namespace FentaRel.Services
{
    internal static class FabricationMutationMembership
    {
        /// <summary>
        /// Names are checked in this order, so the first one with a non-blank value is the one
        /// named in the message.
        /// </summary>
        private static readonly string[] AssignmentNames = new[]
        {
            "FentaRel_Spool", "FF_Spool", "SHOP_Spool", "Spool Number", "Spool",
            "FentaRel_SpoolId", "FentaRel_Kit", "FF_Kit", "SHOP_Kit", "Kit"
        };

        internal static void RequireEditable(Element element)
        {
            if (element == null || !element.IsValidObject)
                throw new InvalidOperationException("A selected part is no longer available. Select the parts again.");
            if (element.Pinned)
                throw new InvalidOperationException($"Part {element.Id} is pinned. Choose an unpinned part.");
            if (element.GroupId != ElementId.InvalidElementId || element.AssemblyInstanceId != ElementId.InvalidElementId)
                throw new InvalidOperationException(
                    $"Part {element.Id} belongs to a model group or assembly. Its membership must be resolved before changing its geometry.");
            foreach (var name in AssignmentNames)
            {
                try
                {
                    // GetParameters can return more than one parameter with the same name, so each
                    // of them is checked.
                    foreach (Parameter parameter in element.GetParameters(name))
                    {
                        // String parameters are read directly. Other storage types use their
                        // display text, so a numeric assignment also counts as non-blank.
                        var text = parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString();
                        if (!string.IsNullOrWhiteSpace(text))
                            throw new InvalidOperationException(
                                $"Part {element.Id} has a spool or kit assignment ({name}). Resolve its package membership before changing its geometry.");
                    }
                }
                catch (Exception ex)
                {
                    // This also catches the assignment exception thrown above. That message
                    // therefore gets the "Cannot change part" prefix, and the original exception
                    // is kept as the inner exception.
                    throw new InvalidOperationException($"Cannot change part {element.Id}: {ex.Message}", ex);
                }
            }
        }
    }
}
