/*
 * Derives a hashed identity string for an open Revit model. Read rejects documents that cannot
 * have one and gathers the cloud, worksharing and path facts the document offers. Create then
 * picks one of three keyed forms: cloud project and model GUIDs, the server central GUID, or the
 * creation GUID plus a normalised path. It tags that form with its kind and hashes it through
 * Hash, and any input that cannot give a complete form yields null rather than a partial identity.
 */
using System;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    internal static class BeaconRevitModelIdentity
    {
        internal static string Read(Document doc)
        {
            try
            {
                // Family, linked, detached and invalid documents get no identity, and any
                // exception anywhere in Read also yields null.
                if (doc == null || !doc.IsValidObject || doc.IsDetached || doc.IsFamilyDocument || doc.IsLinked)
                    return null;
                Guid cloudProject = Guid.Empty;
                bool cloud = doc.IsModelInCloud;
                if (cloud)
                {
                    ModelPath path = doc.GetCloudModelPath();
                    cloudProject = path.GetProjectGUID();
                    Guid cloudModel = path.GetModelGUID();
                    // Cloud models are keyed only by project and model GUIDs, so the creation GUID
                    // and local path play no part.
                    return BeaconSourceModelIdentity.Create(Guid.Empty, true, cloudProject, cloudModel, false, Guid.Empty, null, null);
                }
                Guid central = Guid.Empty;
                string centralPath = null;
                bool workshared = doc.IsWorkshared;
                if (workshared)
                {
                    // Reading the central GUID can throw; swallowing that leaves Guid.Empty, which
                    // sends the identity to the central-path form instead.
                    try { central = doc.WorksharingCentralGUID; } catch { }
                    if (central == Guid.Empty)
                        centralPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath());
                }
                // For a non-workshared model savedPath is doc.PathName, which is empty for an
                // unsaved document and makes Create return null.
                return BeaconSourceModelIdentity.Create(doc.CreationGUID, false, Guid.Empty, Guid.Empty, workshared, central, centralPath, doc.PathName);
            }
            catch { return null; }
        }
    }

    internal static class BeaconSourceModelIdentity
    {
        internal static string Create(Guid creationGuid, bool cloud, Guid cloudProject, Guid cloudModel,
            bool workshared, Guid serverCentral, string centralPath, string savedPath,
            bool detached = false, bool family = false, bool linked = false)
        {
            if (detached || family || linked) return null;
            string material;
            // The cloud form needs both GUIDs set, and a workshared model with a server central
            // GUID ignores every path.
            if (cloud)
            {
                if (cloudProject == Guid.Empty || cloudModel == Guid.Empty) return null;
                material = "cloud\n" + cloudProject.ToString("D") + "\n" + cloudModel.ToString("D");
            }
            else if (workshared && serverCentral != Guid.Empty)
            {
                material = "server\n" + serverCentral.ToString("D");
            }
            else
            {
                if (creationGuid == Guid.Empty) return null;
                // Workshared models are keyed by the central path, other models by their own saved
                // path.
                string normalized = NormalizePath(workshared ? centralPath : savedPath);
                if (normalized == null) return null;
                material = (workshared ? "central\n" : "file\n") + creationGuid.ToString("D") + "\n" + normalized;
            }
            return "revit-v1:" + Hash(material);
        }

        internal static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            path = path.Trim().Replace('/', '\\');
            // Only UNC paths or drive-rooted paths longer than three characters pass, so "C:\"
            // alone and relative paths are rejected.
            if (!path.StartsWith(@"\\", StringComparison.Ordinal) && (path.Length <= 3 || !char.IsLetter(path[0]) || path[1] != ':' || path[2] != '\\'))
                return null;
            // Example: " C:/Proj/../Models/A.RVT " becomes "c:\models\a.rvt" after slash
            // conversion, ".." resolution and lowercasing.
            try { return System.IO.Path.GetFullPath(path).TrimEnd('\\').ToLowerInvariant(); }
            catch { return null; }
        }

        internal static string Hash(string value)
        {
            // Produces 64 lowercase hex characters; Create adds the "revit-v1:" prefix.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "").ToLowerInvariant();
        }
    }
}
