using System;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>Saves / loads the project's hanger settings JSON inside the current Revit file, in the same
    /// layout as <see cref="RackSettingsStorage"/> under its own schema and storage name.</summary>
    public static class HangerSettingsStorage
    {
        static readonly Guid SchemaGuid = new Guid("65ef1364-06ef-40a5-bcc1-df501e1131fd");
        const string SchemaName    = "FentaRel_HangerSettings";
        const string DataStorageName = "FentaRel Hanger Settings";

        /// <summary>Read stored JSON, or null if nothing saved.</summary>
        public static string Read(Document doc)
            => RackSettingsStorage.Read(doc, SchemaGuid, SchemaName, DataStorageName);

        /// <summary>Write JSON to the document (needs an open transaction); creates the DataStorage element if needed.</summary>
        public static void Write(Document doc, string json)
            => RackSettingsStorage.Write(doc, json, SchemaGuid, SchemaName, DataStorageName);
    }
}
