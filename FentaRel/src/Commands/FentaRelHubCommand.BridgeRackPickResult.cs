/*
 * Nested private value type that bundles the outcome of a pick step for the hub command: a cancel
 * flag, an error text, two lists of conduit entries and a default double.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.Services;
using FentaRel.Services.Electrical;
using FentaRel.Services.Hangers;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace FentaRel.Commands
{
    public partial class FentaRelHubCommand : IExternalCommand
    {
        private struct BridgeRackPickResult
        {
            public bool Cancelled;
            public string Error;
            /// <summary>
            /// Each tuple holds a conduit, a Revit XYZ point and a connector; SortedB uses the same
            /// shape.
            /// </summary>
            public List<(Conduit, XYZ, Connector)> SortedA;
            public List<(Conduit, XYZ, Connector)> SortedB;
            public double DefaultDz;
        }
    }
}
