/*
 * Reads which sleeve a layout point marker belongs to from the text of its comments parameter.
 */
using System;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>The sleeve uid a layout point marker names in its comments ("FentaRel|LpPoint|&lt;uid&gt;|..."), or null.</summary>
        private static string ReadLayoutIdentity(FamilyInstance fi)
        {
            try
            {
                string text = fi?.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
                if (!text.StartsWith("FentaRel|LpPoint|", StringComparison.OrdinalIgnoreCase)) return null;
                // The third field is the uid: "FentaRel|LpPoint|abc|x" gives "abc", while a
                // missing or empty third field gives null.
                string[] parts = text.Split('|');
                return parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null;
            }
            catch { return null; }
        }
    }
}
