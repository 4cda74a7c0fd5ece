using System.IO;

namespace DiskWise.Core
{
    /// <summary>Locates the user's Downloads folder; empty when it doesn't exist.</summary>
    public static class KnownFolders
    {
        public static string Downloads()
        {
            // Only the conventional profile\Downloads path is checked, so a relocated Downloads
            // folder yields an empty string.
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return Directory.Exists(downloads) ? downloads : "";
        }
    }
}
