// Stand-in for Revit's RevitAPIUI: lets the stand-in host raise events and run external events.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RevitHost")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("FentaRel.Tests")]
