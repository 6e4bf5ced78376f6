using System.IO;
using Newtonsoft.Json;

namespace FentaRel.Services
{
    /// <summary>
    /// Per-machine Beacon options, persisted to %AppData%\FentaRel\BeaconSettings.json: whether
    /// model changes stream live to Momentum, an explicit project id and the auth header.
    /// </summary>
    public class BeaconSettings
    {
        public static string DefaultPath => App.UserConfigPath("BeaconSettings.json");

        public bool LiveToMomentum { get; set; }
        /// <summary>Empty means the project id is derived from the Revit project name.</summary>
        public string ProjectId { get; set; } = "";
        /// <summary>The Authorization header value (a bearer key) sent to Momentum.</summary>
        public string AuthHeader { get; set; } = "";

        /// <summary>A missing file gives the defaults.</summary>
        public static BeaconSettings Load()
        {
            if (!File.Exists(DefaultPath)) return new BeaconSettings();
            return JsonConvert.DeserializeObject<BeaconSettings>(File.ReadAllText(DefaultPath)) ?? new BeaconSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath));
            File.WriteAllText(DefaultPath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
