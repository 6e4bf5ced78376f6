// Stand-in for Navisworks' Autodesk.Navisworks.Api.Application: the engine's documents, version and plugins.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Navisworks.Api.ApplicationParts;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        internal static readonly List<Document> OpenDocuments = new List<Document>();

        public static ApplicationVersion Version { get; } = new ApplicationVersion();

        // This engine runs with no user interface, driven by the calling program.
        public static bool IsAutomated => true;

        public static object Gui => null;

        public static ApplicationPlugins Plugins { get; } = new ApplicationPlugins();

        public static Document MainDocument { get; internal set; }

        public static Document ActiveDocument { get; internal set; }

        public static ReadOnlyCollection<Document> Documents => OpenDocuments.AsReadOnly();
    }
}

namespace Autodesk.Navisworks.Api.ApplicationParts
{
    /// <summary>
    /// Every figure here comes from this stub's own assembly version, with ApiMajor and ApiMinor
    /// equal to the runtime numbers and a fixed product name. The Navisworks API instead reports
    /// the installed product's runtime and API versions.
    /// </summary>
    public sealed class ApplicationVersion
    {
        private static readonly System.Version Assembly = typeof(ApplicationVersion).Assembly.GetName().Version;

        public string Runtime => Assembly.ToString();
        public string RuntimeProductName => "Navisworks API stand-in";
        public int RuntimeMajor => Assembly.Major;
        public int RuntimeMinor => Assembly.Minor;
        public int Build => Assembly.Build;
        public int ApiMajor => Assembly.Major;
        public int ApiMinor => Assembly.Minor;
        public string RuntimeLanguage => System.Globalization.CultureInfo.CurrentUICulture.Name;
    }

    public sealed class ApplicationPlugins
    {
        internal readonly List<Plugins.PluginRecord> Records = new List<Plugins.PluginRecord>();

        public ReadOnlyCollection<Plugins.PluginRecord> PluginRecords => Records.AsReadOnly();
    }
}

namespace Autodesk.Navisworks.Api.Plugins
{
    public class PluginRecord
    {
        public string Id { get; internal set; }
        public bool IsLoaded { get; internal set; }
        public bool IsEnabled { get; internal set; }
    }
}

namespace Autodesk.Navisworks.Internal.ApiImplementation
{
    public static class ApplicationImpl
    {
        // The stand-in ships no plugin files, so loading finds none and the record list stays empty.
        public static void LoadPlugins()
        {
        }
    }
}
