using System;

namespace FentaRel.Services.Coordination
{
    public static partial class CoordinationPolicy
    {
        // A list that does not yet cover every clash of its package is checked
        // again once a minute has passed.
        public static bool NeedsRecheck(int summariesTotal, int summariesListed, TimeSpan sinceChecked)
        {
            // Full lists are never rechecked, whatever the elapsed time.
            return summariesTotal > summariesListed && sinceChecked >= TimeSpan.FromSeconds(60);
        }
    }
}
