using System;

namespace FentaRel.Services
{
    public partial class SleeveService
    {
        /// <summary>
        /// The linked-wall scope that applies: "none" when linked walls are off, "" (every loaded
        /// link) for an empty or "all" scope, else the link title given.
        /// </summary>
        private string EffectiveLinkScope(string scope)
        {
            if (_settings == null || !_settings.IncludeLinkedWalls) return "none";
            string trimmed = (scope ?? "").Trim();
            return trimmed.Equals("all", StringComparison.OrdinalIgnoreCase) ? "" : trimmed;
        }

        /// <summary>The fire sleeve family named in the settings, or the shipped one when none is.</summary>
        private string EffectiveHiltiFireSleeveFamily =>
            string.IsNullOrWhiteSpace(_settings?.HiltiFireSleeveFamily)
                ? HiltiFireSleeveFamilyName
                : _settings.HiltiFireSleeveFamily.Trim();
    }
}
