using System.IO;

namespace DiskWise.Core
{
    /// <summary>One safe-category card on the cleanup window.</summary>
    public sealed class CleanupItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;

        public required string Name { get; init; }
        public required string Description { get; init; }
        public required string Glyph { get; init; }
        public required bool IsSafe { get; init; }
        public required CleanupKind Kind { get; init; }
        public long SizeBytes { get; init; }
        public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();

        public bool IsSelected
        {
            get => _isSelected;
            // Raises PropertyChanged only on an actual change, so re-assigning the same value does
            // not trigger UI updates.
            set { if (_isSelected != value) { _isSelected = value; Raise(); } }
        }

        public string SizeText => ByteSize.Format(SizeBytes);
        public string BadgeText => IsSafe ? "Safe to clean" : "Review first";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new(n));
    }

    /// <summary>
    /// Finds cleanup candidates — the classic "safe to clear" buckets like
    /// temporary files, browser caches and update leftovers.
    ///
    /// Each finding is a *path list*, not just a size. Sizes are "approx" by design.
    /// </summary>
    public static class CleanupScanner
    {
        public static async Task<List<CleanupItem>> ScanAsync(Func<long>? recycleBinSize = null,
            CancellationToken ct = default)
        {
            return await Task.Run(() =>
            {
                var items = new List<CleanupItem>();
                // The Windows folder; it is empty when that folder cannot be resolved, so every use
                // is guarded.
                var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // 1) Temp folders.
                var tempDirs = new List<string> { Path.GetTempPath() };
                if (!string.IsNullOrEmpty(windows)) tempDirs.Add(Path.Combine(windows, "Temp"));
                // Selected by default because safe is true; the card appears only when the folders
                // hold bytes and entries.
                AddDirContents(items, tempDirs, "Temporary & cache files",
                    "Windows and app temp folders — files in use are skipped automatically",
                    "\uE823", safe: true, ct);

                // 2) Recycle Bin size. The size callback may hit the shell;
                // a crash there must not sink the whole card.
                long recycled = 0;
                // A null callback or one that throws both count as an empty bin, and the card is
                // added only for a positive size.
                try { recycled = recycleBinSize?.Invoke() ?? 0; } catch { /* shell hiccup */ }
                if (recycled > 0)
                {
                    items.Add(new CleanupItem
                    {
                        Name = "Recycle Bin", IsSafe = true, Kind = CleanupKind.EmptyRecycleBin, IsSelected = true,
                        Description = "Items already deleted — emptying frees the space for good",
                        Glyph = "\uE74D",
                        SizeBytes = recycled,
                    });
                }
                // Cancellation is checked between steps; inside Task.Run the exception surfaces to
                // the awaiting caller.
                ct.ThrowIfCancellationRequested();

                // 3) Installers in Downloads older than a month (we keep recent items: they're
                //    likely still in use — don't delete what a user might still need).
                var downloads = KnownFolders.Downloads();
                if (!string.IsNullOrEmpty(downloads))
                {
                    var oldInst = DirScanner.FilesMatching(downloads, new[] { ".exe", ".msi", ".msix", ".appx" }, ct: ct)
                        .Where(f => Age(f) > TimeSpan.FromDays(30)).ToList();
                    if (oldInst.Count > 0)
                    {
                        items.Add(new CleanupItem
                        {
                            Name = "Old installers in Downloads", IsSafe = true, Kind = CleanupKind.RecyclePaths, IsSelected = true,
                            Description = $"{oldInst.Count} setup files older than 30 days",
                            Glyph = "\uE896", SizeBytes = oldInst.Sum(f => SafeLen(f)),
                            Paths = oldInst.Select(f => f.FullName).ToList(),
                        });
                    }
                }
                ct.ThrowIfCancellationRequested();

                // 4) Browser caches — Edge / Chrome / Brave store these under Local AppData.
                var browserCaches = new List<string>();
                // Each browser is tried separately, so a failure reading one User Data folder does
                // not skip the others.
                foreach (var p in new[] { @"Microsoft\Edge\User Data", @"Google\Chrome\User Data", @"BraveSoftware\Brave-Browser\User Data" })
                {
                    try
                    {
                        var userData = Path.Combine(localApp, p);
                        if (!Directory.Exists(userData)) continue;
                        // Each profile has its own Cache directory (Default, Profile 1, ...).
                        foreach (var prof in Directory.EnumerateDirectories(userData))
                        {
                            // Every child of User Data is probed, not just profile folders;
                            // non-profile folders simply have no Cache and are ignored.
                            var cache = Path.Combine(prof, "Cache");
                            if (Directory.Exists(cache)) browserCaches.Add(cache);
                        }
                    }
                    catch { }
                }
                AddDirContents(items, browserCaches, "Browser caches",
                    "Edge / Chrome / Brave caches — you'll stay signed in everywhere", "\uE774", safe: true, ct);
                ct.ThrowIfCancellationRequested();

                // 5) Windows Update download cache (admin only — if SoftwareDistribution is
                //    locked, AddDirContents's zero-size guard simply drops the card).
                if (!string.IsNullOrEmpty(windows)) AddDirContents(items, new List<string>
                {
                    Path.Combine(windows, @"SoftwareDistribution\Download"),
                }, "Windows Update leftovers",
                    "Downloaded update packages that are already installed (needs admin)",
                    "\uE895", safe: true, ct);
                ct.ThrowIfCancellationRequested();

                // 6) Optional: heavy, untouched files in the user profile (surface but NEVER select).
                var userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // 500 << 20 is 500 × 1,048,576 = 524,288,000 bytes, matching the "500 MB" in the
                // description; an empty extension list means every file type qualifies.
                var oldBigUser = DirScanner.FilesMatching(userHome, Array.Empty<string>(), 500 << 20, ct)
                    .Where(f => Age(f) > TimeSpan.FromDays(365)).ToList();
                if (oldBigUser.Count > 0)
                {
                    // IsSafe and IsSelected are both false, so this card sorts after all safe
                    // cards and is never cleaned unless the user ticks it.
                    items.Add(new CleanupItem
                    {
                        Name = "Untouched large files", IsSafe = false, Kind = CleanupKind.RecyclePaths, IsSelected = false,
                        Description = $"{oldBigUser.Count} files over 500 MB not modified in a year — check before cleaning",
                        Glyph = "\uE8A5", SizeBytes = oldBigUser.Sum(f => SafeLen(f)),
                        Paths = oldBigUser.Select(f => f.FullName).ToList(),
                    });
                }

                // True sorts before false descending, so safe cards come first and each group is
                // ordered by size, largest first.
                return items.OrderByDescending(i => i.IsSafe)
                            .ThenByDescending(i => i.SizeBytes).ToList();
            }, ct);
        }

        /// <summary>Groups child paths under a bucket card (the entries inside, not the bucket dirs).</summary>
        private static void AddDirContents(List<CleanupItem> items, List<string> roots, string name, string desc, string glyph, bool safe,
            CancellationToken ct)
        {
            long total = 0;
            var allPaths = new List<string>();
            // Missing roots are skipped before sizing, and Distinct avoids counting the same root
            // twice.
            foreach (var r in roots.Where(Directory.Exists).Distinct())
            {
                total += DirScanner.SizeOf(r, ct);
                // Paths hold each root's direct children, so cleanup removes the contents while
                // the bucket folders themselves remain.
                allPaths.AddRange(DirScanner.TopLevelEntries(r));
            }

            // A card needs both bytes and entries; a locked or empty folder yields nothing, which
            // drops the card entirely.
            if (total <= 0 || allPaths.Count == 0) return;
            items.Add(new CleanupItem
            {
                Name = name, Description = desc, IsSafe = safe, Kind = CleanupKind.RecyclePaths, IsSelected = safe,
                Glyph = glyph, SizeBytes = total, Paths = allPaths,
            });
        }

        private static TimeSpan Age(FileInfo f)
        {
            try
            {
                // Taking the later timestamp makes a file look as young as its latest recorded
                // touch.
                var t = f.LastWriteTimeUtc > f.LastAccessTimeUtc ? f.LastWriteTimeUtc : f.LastAccessTimeUtc;
                return DateTime.UtcNow - t;
            }
            catch { return TimeSpan.Zero; }
        }

        private static long SafeLen(FileInfo f)
        {
            try { return f.Length; } catch { return 0; }
        }
    }
}
