/*
 * Answers whether a named action may run: Allows returns true only for four fixed clash/nwd
 * progress, cancel and model-state actions, and false for every other string, including null.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using System.Windows.Forms;

namespace FentaRel.UI
{
    internal static class LocalPreparationPolicy
    {
        /// <summary>
        /// The == comparison is ordinal and case-sensitive, so "Clash/nwd/cancel" or a value with
        /// trailing spaces returns false.
        /// </summary>
        internal static bool Allows(string action) =>
            action == "clash/nwd/progress" ||
            action == "clash/nwd/cancel" ||
            action == "clash/nwd/models-state" ||
            action == "clash/nwd/models-cancel";
    }
}
