using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace FentaRel.UI
{
    /// <summary>
    /// The stored panel layout (%APPDATA%\FentaRel\panel-layout.json). Panels read it before
    /// sign-in so they can lay themselves out; a missing or unreadable file reads as null.
    /// </summary>
    internal static class PanelLayoutFile
    {
        internal static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FentaRel", "panel-layout.json");

        internal static string ReadText()
        {
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Hands the stored layout to the page before it draws, as window.__fentarelPanelLayout.
        /// </summary>
        internal static async Task PrepareAsync(CoreWebView2 core)
        {
            if (core == null) return;
            string text = ReadText();
            try
            {
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.__fentarelPanelLayout=" + Newtonsoft.Json.JsonConvert.ToString(text ?? "") + ";");
            }
            catch (Exception error)
            {
                WebViewEnv.Log("Panel layout unavailable: " + error.Message);
            }
        }
    }
}
