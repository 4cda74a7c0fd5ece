/*
 * Checks the core's plain rules: how clean-up paths are split into batches, how byte counts become
 * text, and that the fixed-drive list includes the drive the tests run from.
 */
using DiskWise.Core;

namespace DiskWise.Tests;

public class CoreRuleTests
{
    [Fact]
    public void Batching_ClosesABatchAt100Paths_KeepingOrder()
    {
        // 250 paths give two full batches of 100 and a last one of 50.
        var paths = Enumerable.Range(0, 250).Select(i => "p" + i).ToList();

        var batches = CleanupBatching.CreateBatches(paths);

        Assert.Equal(new[] { 100, 100, 50 }, batches.Select(b => b.Count));
        Assert.Equal(paths, batches.SelectMany(b => b));
    }

    [Theory]
    [InlineData(11998, 1)] // 1 final NUL + 11999 + 12000 = 24000 characters: one batch
    [InlineData(11999, 2)] // 24001 characters: the second path opens a new batch
    public void Batching_CountsOneCharacterPerPathAndTheFinalNul(int firstLength, int expectedBatches)
    {
        var paths = new[] { new string('a', firstLength), new string('b', 11999) };

        Assert.Equal(expectedBatches, CleanupBatching.CreateBatches(paths).Count);
    }

    [Fact]
    public void Batching_OverlongPathStandsAlone_EmptyInputGivesNoBatch()
    {
        // At 30000 characters this path is over the per-batch budget on its own, so it gets a
        // batch by itself and its neighbours are not added to it.
        var longPath = new string('x', 30000);

        var batches = CleanupBatching.CreateBatches(new[] { "a", longPath, "b" });

        Assert.Equal(new[] { "a", longPath, "b" }, batches.Select(b => Assert.Single(b)));
        Assert.Empty(CleanupBatching.CreateBatches(Array.Empty<string>()));
    }

    /// <summary>
    /// Negative sizes show as 0 B, and with 2^61 bytes the value stays in PB as 2048 instead of
    /// moving to a larger unit.
    /// </summary>
    [Theory]
    [InlineData(-5, "0 B")]
    [InlineData(512, "512 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(15_938_355, "15.2 MB")]
    [InlineData(1_572_864_000, "1.46 GB")]
    [InlineData(2_305_843_009_213_693_952, "2048 PB")]
    public void ByteSize_PicksUnitAndDecimals(long bytes, string expected)
    {
        Assert.Equal(expected, ByteSize.Format(bytes));
    }

    [Fact]
    public void ByteSize_Gb_AlwaysInGigabytesWithOneDecimal()
    {
        // 1536 shifted left by 30 is exactly 1536 GiB, which comes out as a bare number with no
        // unit.
        Assert.Equal("1536.0", ByteSize.Gb(1536L << 30));
    }

    [Fact]
    public void FixedDrives_IncludeThisMachinesRoot()
    {
        // The drive holding the current directory must appear exactly once, with free space no
        // larger than its total size.
        var root = Path.GetPathRoot(Environment.CurrentDirectory);

        var drive = Assert.Single(CategoryScanner.GetFixedDrives(), d => d.Root == root);

        Assert.InRange(drive.FreeBytes, 0, drive.TotalBytes);
        Assert.True(drive.TotalBytes > 0);
    }
}
