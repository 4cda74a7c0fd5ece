/*
 * Runs the scanners against a FakeProfile whose HOME, TMPDIR and XDG_DATA_HOME point into a fresh
 * temporary folder. Each test plants files of known size and age and then checks exactly what the
 * scanners report. The class joins FakeProfile's collection because those variables are shared by
 * the whole process and cannot be changed by two tests at once.
 */
using DiskWise.Core;

namespace DiskWise.Tests;

[Collection(FakeProfile.Collection)]
public class ScannerTests
{
    [Fact]
    public async Task CleanupScan_FindsEachSuggestion_SafeFirstThenBySize()
    {
        // Each test builds its own profile, and disposing it puts the variables back and deletes
        // the folder.
        using var p = new FakeProfile();
        var tempFile = p.File(Path.Combine(p.Temp, "a.log"), 100);
        p.File(Path.Combine(p.Temp, "sub", "b.log"), 200);
        // At 60 days this installer counts as old, while new.msi, written today, is expected to be
        // left out.
        var oldSetup = p.File(Path.Combine(p.Home, "Downloads", "old.exe"), 50, daysOld: 60);
        p.File(Path.Combine(p.Home, "Downloads", "new.msi"), 50);
        var cacheEntry = p.File(Path.Combine(p.Data, @"Google\Chrome\User Data", "Default", "Cache", "data_0"), 2000);
        // A 600 MiB file untouched for two years is the only one big and stale enough for the
        // large-files card.
        var bigFile = p.File(Path.Combine(p.Home, "Videos", "old.iso"), 600L << 20, daysOld: 730);

        // The delegate supplies the Recycle Bin size of 5000 bytes, so the shell is never asked.
        var items = await CleanupScanner.ScanAsync(() => 5000);

        // Safe cards come first, by size: Recycle Bin 5000, browser caches 2000, temp 300,
        // installers 50. The unsafe large-files card is last, even at 600 MiB.
        Assert.Equal(new[] { "Recycle Bin", "Browser caches", "Temporary & cache files",
            "Old installers in Downloads", "Untouched large files" }, items.Select(i => i.Name));
        var byName = items.ToDictionary(i => i.Name);
        Assert.Equal(CleanupKind.EmptyRecycleBin, byName["Recycle Bin"].Kind);
        Assert.Equal(5000, byName["Recycle Bin"].SizeBytes);
        // The temp card lists the temp folder's top-level entries, the file and the "sub" folder,
        // not b.log itself, and sums them to 100 + 200 = 300.
        Assert.Equal(new[] { tempFile, Path.Combine(p.Temp, "sub") }.Order(), byName["Temporary & cache files"].Paths.Order());
        Assert.Equal(300, byName["Temporary & cache files"].SizeBytes);
        Assert.Equal(new[] { oldSetup }, byName["Old installers in Downloads"].Paths);
        Assert.Equal(new[] { cacheEntry }, byName["Browser caches"].Paths);
        Assert.Equal(new[] { bigFile }, byName["Untouched large files"].Paths);
        // A card starts out selected exactly when it is safe.
        Assert.All(items, i => Assert.Equal(i.IsSafe, i.IsSelected));
        Assert.False(byName["Untouched large files"].IsSafe);
    }

    [Fact]
    public async Task CleanupScan_RecycleBinFailureDropsOnlyThatCard()
    {
        using var p = new FakeProfile();
        p.File(Path.Combine(p.Temp, "a.log"), 100);

        // A throwing size delegate removes only the Recycle Bin card, and the scan still
        // completes.
        var items = await CleanupScanner.ScanAsync(() => throw new InvalidOperationException());

        Assert.Equal("Temporary & cache files", Assert.Single(items).Name);
    }

    [Fact]
    public async Task DriveScan_ReportsEachBucketInOrder()
    {
        using var p = new FakeProfile();
        p.File(Path.Combine(p.Data, "Programs", "app.bin"), 100);
        p.File(Path.Combine(p.Home, "Pictures", "a.jpg"), 200);
        p.File(Path.Combine(p.Home, "Music", "b.mp3"), 20);
        p.File(Path.Combine(p.Home, "Documents", "c.txt"), 300);
        p.File(Path.Combine(p.Temp, "d.tmp"), 400);
        var reported = new List<CategoryResult>();

        var results = await CategoryScanner.ScanSystemDriveAsync(new Reporter(reported.Add));

        // Pictures and Music both count as media, 200 + 20 = 220, and the reports arrive in this
        // fixed order.
        Assert.Equal(new CategoryResult[] { new("Apps & games", 100), new("Media & photos", 220),
            new("Documents", 300), new("Temporary files", 400) }, reported);
        Assert.Equal(reported, results);
    }

    [Fact]
    public async Task TopFolders_LargestFirst_SkippingDotAndEmptyFolders_AtMostTake()
    {
        using var p = new FakeProfile();
        p.File(Path.Combine(p.Home, "Small", "f"), 100);
        p.File(Path.Combine(p.Home, "Large", "deep", "f"), 300);
        p.File(Path.Combine(p.Home, "Middle", "f"), 200);
        // At 900 bytes .cache would be the largest folder, but it is skipped because its name
        // starts with a dot, and Empty is skipped because it holds nothing.
        p.File(Path.Combine(p.Home, ".cache", "f"), 900);
        Directory.CreateDirectory(Path.Combine(p.Home, "Empty"));

        Assert.Equal(new CategoryResult[] { new("Large", 300), new("Middle", 200), new("Small", 100) },
            await CategoryScanner.TopFoldersAsync());
        // Passing 2 keeps only the two largest folders.
        Assert.Equal(new[] { "Large", "Middle" }, (await CategoryScanner.TopFoldersAsync(2)).Select(r => r.Name));
    }

    [Fact]
    public void DirScanner_SizesRecursively_AndFiltersByExtensionAndSize()
    {
        using var p = new FakeProfile();
        var dir = Path.Combine(p.Home, "a");
        var setup = p.File(Path.Combine(dir, "Setup.EXE"), 300);
        p.File(Path.Combine(dir, "b", "tiny.exe"), 10);
        p.File(Path.Combine(dir, "b", "notes.txt"), 500);

        // Sizes are summed through subfolders, 300 + 10 + 500 = 810, and a folder that does not
        // exist counts as 0.
        Assert.Equal(810, DirScanner.SizeOf(dir));
        Assert.Equal(0, DirScanner.SizeOf(Path.Combine(p.Home, "missing")));
        // The extension matches regardless of case, tiny.exe falls below the 100-byte minimum, and
        // notes.txt has the wrong extension.
        Assert.Equal(new[] { setup }, DirScanner.FilesMatching(dir, new[] { ".exe" }, 100).Select(f => f.FullName));
    }

    /// <summary>Reports on the calling thread, so the order of the reports is kept.</summary>
    private sealed class Reporter(Action<CategoryResult> report) : IProgress<CategoryResult>
    {
        public void Report(CategoryResult value) => report(value);
    }
}
