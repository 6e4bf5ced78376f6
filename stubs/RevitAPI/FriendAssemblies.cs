// Stand-in for Revit's RevitAPI: the UI stand-in (RevitAPIUI) builds the start-up application view and sets pick points.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RevitAPIUI")]
