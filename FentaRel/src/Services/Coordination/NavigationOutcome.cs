/*
 * Carries a message plus a Completed flag; Done sets it true, Staged sets it false, and nothing
 * else differs.
 */
namespace FentaRel.Services.Coordination
{
    internal sealed class NavigationOutcome
    {
        public bool Completed;
        public string Message;

        public static NavigationOutcome Done(string message) =>
            new NavigationOutcome { Completed = true, Message = message };

        public static NavigationOutcome Staged(string message) =>
            new NavigationOutcome { Completed = false, Message = message };
    }
}
