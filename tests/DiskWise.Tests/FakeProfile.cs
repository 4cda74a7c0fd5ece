namespace DiskWise.Tests;

/// <summary>
/// A made-up profile for one test: HOME, TMPDIR and XDG_DATA_HOME point into a fresh folder, and
/// are put back afterwards. These variables are process-wide, so its tests share one collection
/// that never runs in parallel.
/// </summary>
public sealed class FakeProfile : IDisposable
{
    public const string Collection = "Made-up profile";

    private readonly Dictionary<string, string?> _saved =
        new[] { "HOME", "TMPDIR", "XDG_DATA_HOME" }.ToDictionary(v => v, Environment.GetEnvironmentVariable);

    public string Root { get; } = Directory.CreateTempSubdirectory("diskwise-").FullName;
    public string Home => Path.Combine(Root, "home");
    public string Temp => Path.Combine(Root, "tmp");
    public string Data => Path.Combine(Root, "data");

    public FakeProfile()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Home).FullName);
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Temp).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Data).FullName);
    }

    /// <summary>Makes a (sparse) file of that size, last written and read that many days ago.</summary>
    public string File(string path, long bytes, int daysOld = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var stream = System.IO.File.Create(path)) stream.SetLength(bytes);
        var time = DateTime.UtcNow.AddDays(-daysOld);
        System.IO.File.SetLastWriteTimeUtc(path, time);
        System.IO.File.SetLastAccessTimeUtc(path, time);
        return path;
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Root, recursive: true);
    }
}

[CollectionDefinition(FakeProfile.Collection, DisableParallelization = true)]
public sealed class FakeProfileCollection { }
