/*
 * Gathers disk-usage figures: capacity snapshots of fixed drives, byte totals for categories built
 * from well-known folders, and the largest top-level folders under the profile and Program Files.
 * Both async scans run their directory walks on a thread-pool task through DirScanner.SizeOf and
 * pass the cancellation token into it. Results are name and byte pairs. The category scan reports
 * each bucket through progress as soon as it is measured, in bucket order. Folders that cannot be
 * resolved add zero instead of failing the scan.
 */
using System.IO;

namespace DiskWise.Core
{
    /// <summary>One category of disk usage (e.g. "Apps &amp; games").</summary>
    public sealed record CategoryResult(string Name, long Bytes);

    /// <summary>Snapshot of drive capacity at a point in time.</summary>
    public sealed record DriveSnapshot(string Root, string Label, long TotalBytes, long FreeBytes)
    {
        public long UsedBytes => TotalBytes - FreeBytes;
        /// <summary>
        /// The zero-total guard avoids dividing by zero; e.g. 500 GB total with 25 GB free gives
        /// 475 GB used and 95.0 percent.
        /// </summary>
        public double UsedPercent => TotalBytes == 0 ? 0 : (double)UsedBytes / TotalBytes * 100.0;
    }

    public static class CategoryScanner
    {
        public static List<DriveSnapshot> GetFixedDrives()
        {
            var list = new List<DriveSnapshot>();
            foreach (var di in DriveInfo.GetDrives())
            {
                try
                {
                    // Only ready, fixed drives are listed, so removable, network and optical
                    // drives are left out.
                    if (!di.IsReady || di.DriveType != DriveType.Fixed) continue;
                    // A blank label becomes "Windows" for a Windows drive whose root starts with
                    // C, and "Local Disk" otherwise.
                    string label = string.IsNullOrWhiteSpace(di.VolumeLabel)
                        ? (OperatingSystem.IsWindows() && di.Name.StartsWith("C") ? "Windows" : "Local Disk")
                        : di.VolumeLabel;
                    // TotalFreeSpace counts all free space on the volume, not just the space
                    // available to the current user.
                    list.Add(new DriveSnapshot(di.Name, label, di.TotalSize, di.TotalFreeSpace));
                }
                catch { /* drive vanished between IsReady and TotalSize — skip it */ }
            }
            return list;
        }

        /// <summary>
        /// Measures well-known folders on the system drive and buckets them into human
        /// categories. Best-effort and deliberately shallow: we measure well-known
        /// folders, not every file on the drive.
        /// </summary>
        public static async Task<List<CategoryResult>> ScanSystemDriveAsync(
            IProgress<CategoryResult>? progress = null, CancellationToken ct = default)
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // GetFolderPath returns an empty string for a folder it cannot resolve, so localApp
            // and windows may be empty.
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            // Distinct only removes duplicates within one bucket, so a folder listed in two
            // buckets would count toward both.
            var buckets = new[]
            {
                ("Apps & games",        new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                                Path.Combine(localApp, "Programs") }),
                ("Media & photos",      new[] { Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                                                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                                                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) }),
                ("Documents",           new[] { Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                                KnownFolders.Downloads() }),
                ("Temporary files",     new[] { Path.GetTempPath(),
                                                string.IsNullOrEmpty(windows) ? "" : Path.Combine(windows, "Temp"),
                                                string.IsNullOrEmpty(windows) ? "" : Path.Combine(windows, "SoftwareDistribution", "Download") }),
            };

            var results = new List<CategoryResult>();
            foreach (var (name, roots) in buckets)
            {
                // Cancellation is checked between buckets. A cancel during a walk makes SizeOf
                // return a partial count, so if the last bucket is cut short its partial total is
                // still added and returned.
                ct.ThrowIfCancellationRequested();
                // The lambda writes bytes only inside the task, and it is read only after the
                // await, so it is never accessed concurrently.
                long bytes = 0;
                await Task.Run(() =>
                {
                    // Empty roots are the unresolved placeholders from the bucket table. They are
                    // dropped here so that SizeOf never sees them.
                    foreach (var r in roots.Where(r => !string.IsNullOrEmpty(r)).Distinct())
                        bytes += DirScanner.SizeOf(r, ct);
                }, ct);

                var result = new CategoryResult(name, bytes);
                results.Add(result);
                progress?.Report(result);
            }
            return results;
        }

        /// <summary>
        /// Offender list: the largest top-level folders across the usual
        /// suspects (user profile, Program Files). Gives the scan page something
        /// concrete to act on ("these 5 folders").
        /// </summary>
        public static async Task<List<CategoryResult>> TopFoldersAsync(int take = 5, CancellationToken ct = default)
        {
            var candidates = new List<string>();
            void AddChildren(string root)
            {
                // An unreadable root drops only its own children. The other roots are still
                // collected.
                try { if (Directory.Exists(root)) candidates.AddRange(Directory.EnumerateDirectories(root)); }
                catch { }
            }

            AddChildren(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            AddChildren(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            AddChildren(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));

            var sized = new List<CategoryResult>();
            await Task.Run(() =>
            {
                foreach (var d in candidates)
                {
                    // Returning here ends the walk normally, so a cancelled run still sorts and
                    // returns the folders sized so far.
                    if (ct.IsCancellationRequested) return;
                    // Trimming the separator keeps GetFileName from returning an empty name.
                    string name = Path.GetFileName(d.TrimEnd(Path.DirectorySeparatorChar));
                    // Skip dot-folders (caches and config); we want *user* actionable folders.
                    if (name.StartsWith('.')) continue;
                    long bytes = DirScanner.SizeOf(d, ct);
                    // Empty or fully unreadable folders measure zero and are left out.
                    if (bytes > 0) sized.Add(new CategoryResult(name, bytes));
                }
            }, ct);

            // For example, with 12 sized folders and take 5, only the five largest are returned.
            // Same-named folders from different roots stay as separate entries.
            return sized.OrderByDescending(r => r.Bytes).Take(take).ToList();
        }
    }
}
