using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services
{
    internal static class BeaconLinkedIssueGuard
    {
        /// <summary>
        /// The open model's elements linked to the issue. The issue must name this project and
        /// model; an element counts only when it resolves and its own unique id (null for an
        /// invalid or foreign element) is the one the issue links.
        /// </summary>
        internal static List<Element> ResolveAll(JObject issue, string projectSlug, string modelIdentity,
            Func<string, Element> resolve, Func<Element, string> ownUniqueId)
        {
            if (issue == null)
                throw new InvalidOperationException("This issue is no longer in the list. Refresh Beacon Issues.");
            if (!string.Equals((string)issue["projectId"], projectSlug, StringComparison.Ordinal)
                || !string.Equals((string)issue["modelIdentity"], modelIdentity, StringComparison.Ordinal))
                throw new InvalidOperationException("This issue is linked to another model. Open the issue's original model.");
            var elements = new List<Element>();
            foreach (var token in issue["elementUniqueIds"] as JArray ?? new JArray())
            {
                string uniqueId = token.Type == JTokenType.String ? (string)token : null;
                if (string.IsNullOrWhiteSpace(uniqueId)) continue;
                Element element = null;
                string own = null;
                try
                {
                    element = resolve(uniqueId);
                    own = element == null ? null : ownUniqueId(element);
                }
                catch { }
                if (own != null && string.Equals(own, uniqueId, StringComparison.Ordinal) && !elements.Contains(element))
                    elements.Add(element);
            }
            if (elements.Count == 0)
                throw new InvalidOperationException("None of this issue's linked elements are in the open model.");
            return elements;
        }
    }
}
