// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI): ids of Revit's own commands (the stand-in runs none of them).
namespace Autodesk.Revit.UI
{
    public enum PostableCommand
    {
        RouteAndFill
    }

    public class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }

        internal string Name { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand)
            => new RevitCommandId(postableCommand.ToString());
    }
}
