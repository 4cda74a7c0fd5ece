using System.IO;

namespace DiskWise.Core
{
    /// <summary>Fast, tolerant directory enumeration used by every feature.</summary>
    public static class DirScanner
    {
        /// <summary>Recursive file-bytes total, skipping (not aborting) unreadable entries. Checks the token per file so the scan page can bail mid-walk.</summary>
        public static long SizeOf(string path, CancellationToken ct = default)
        {
            // Both the outer catch and cancellation return the partial total counted so far rather
            // than zero.
            long t = 0;
            try
            {
                var d = new DirectoryInfo(path);
                if (!d.Exists) return 0;
                foreach (var f in d.EnumerateFiles("*", Opts))
                {
                    if (ct.IsCancellationRequested) return t;
                    // A file that disappears between enumeration and reading its length is
                    // skipped, not counted.
                    try { t += f.Length; } catch { }
                }
            }
            catch { /* directory vanished mid-scan */ }
            return t;
        }

        /// <summary>
        /// Only direct children are listed, without recursion; a missing or unreadable folder gives
        /// an empty list.
        /// </summary>
        public static List<string> TopLevelEntries(string path)
        {
            var r = new List<string>();
            try
            {
                if (Directory.Exists(path))
                    r.AddRange(Directory.EnumerateFileSystemEntries(path));
            }
            catch { }
            return r;
        }

        /// <summary>Every file under path whose extension is in `extensions` (when any are given) AND whose length >= minBytes.</summary>
        public static IEnumerable<FileInfo> FilesMatching(string path, string[] extensions, long minBytes = 0, CancellationToken ct = default)
        {
            var r = new List<FileInfo>();
            try
            {
                var d = new DirectoryInfo(path);
                if (!d.Exists) return r;
                foreach (var f in d.EnumerateFiles("*", Opts))
                {
                    if (ct.IsCancellationRequested) break;
                    try
                    {
                        // The size check runs first, so with minBytes 0 every file passes it.
                        if (f.Length < minBytes) continue;
                        // Filter extensions per file rather than after materialising a list first.
                        if (extensions.Length > 0 && Array.IndexOf(extensions, f.Extension.ToLowerInvariant()) < 0) continue;
                        r.Add(f);
                    }
                    catch { }
                }
            }
            catch { }
            // On cancellation or a failure the files matched so far are still returned.
            return r;
        }

        /// <summary>Single, recursive, NTFS-friendly walk skipping reparse points (symlinks/junctions) and read-protected folders.</summary>
        private static readonly EnumerationOptions Opts = new()
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
    }
}
