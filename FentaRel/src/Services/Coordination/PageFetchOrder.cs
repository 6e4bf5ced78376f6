/*
 * Tracks the latest page fetch as a ticket object; a new Begin or Invalidate makes earlier tickets
 * fail IsCurrent.
 */
namespace FentaRel.Services.Coordination
{
    internal sealed class PageFetchOrder
    {
        private object _latest;
        internal object Begin(string requestKey = null, string wantedKey = null)
        {
            return wantedKey != null && requestKey != wantedKey ? null : (_latest = new object());
        }
        internal void Invalidate() { _latest = null; }
        internal bool IsCurrent(object ticket) { return ticket != null && ticket == _latest; }
    }
}
