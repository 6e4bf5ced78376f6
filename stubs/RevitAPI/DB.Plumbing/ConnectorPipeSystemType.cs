// Stand-in for the Revit API: the piping system class of a connector (kept in the model file).
using System;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public partial class Connector
    {
        public PipeSystemType PipeSystemType => Data["pipeSystemType"] == null
            ? PipeSystemType.UndefinedSystemType
            : (PipeSystemType)Enum.Parse(typeof(PipeSystemType), (string)Data["pipeSystemType"]);
    }
}
