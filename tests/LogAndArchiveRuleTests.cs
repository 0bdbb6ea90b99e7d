using NAudio.Wave;

/// <summary>
/// The log's startup retention pass and the meeting archive's input check, each in a folder of the
/// test's own.
/// </summary>
public sealed class LogAndArchiveRuleTests : IDisposable
{
    // The limits SelsaTix passes.
    private const int FiveMiB = 5 * 1024 * 1024;
    private const int Archives = 3;

    private readonly string folder = Directory.CreateTempSubdirectory("bridge-rules-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private string Write(string name, int hoursOld, byte[]? content = null)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, content ?? [1]);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-hoursOld));
        return path;
    }

    /// <summary>
    /// Bytes that differ from themselves shifted by any small offset.
    /// </summary>
    private static byte[] Pattern(int count) => [.. Enumerable.Range(0, count).Select(index => (byte)(index * 7 % 251))];

    [Fact]
    public void RetentionKeepsTheThreeNewestNumberedArchivesAndDeletesTheOthersOneByOne()
    {
        // Newest first by write time, not by number.
        string[] archives = ["bridge.3.log", "bridge.10.log", "bridge.1.log", "bridge.2.log", "bridge.4.log", "bridge.5.log"];
        for (var index = 0; index < archives.Length; index++)
        {
            Write(archives[index], index + 1);
        }
        // Not archives of bridge.log, however old.
        string[] others = ["bridge.02.log", "bridge.+7.log", "bridge.x.log", "bridge.log.1", "other.1.log"];
        foreach (var name in others)
        {
            Write(name, 9);
        }

        // A file that cannot be deleted is passed over and the rest still go.
        using (new FileStream(Path.Combine(folder, "bridge.4.log"), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            LogFileRetention.Enforce(Path.Combine(folder, "bridge.log"), FiveMiB, Archives);
        }

        string[] kept = [.. archives[..3], "bridge.4.log", .. others];
        Assert.Equal(kept.Order(), Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void RetentionCutsTheLogAndKeptArchivesOverTheLimitToTheirNewestBytes()
    {
        // A small limit takes the same path as 5 MiB without multi-megabyte buffers, whose
        // collection has crashed the runtime under Wine.
        const int limit = 64;
        var log = Write("bridge.log", 0, Pattern(limit + 3));
        var archive = Write("bridge.1.log", 1, Pattern(limit + 1));
        var atLimit = Write("bridge.2.log", 2, Pattern(limit));

        LogFileRetention.Enforce(log, limit, Archives);

        Assert.Equal(Pattern(limit + 3)[3..], File.ReadAllBytes(log));
        Assert.Equal(Pattern(limit + 1)[1..], File.ReadAllBytes(archive));
        Assert.Equal(Pattern(limit), File.ReadAllBytes(atLimit));
    }

    /// <summary>
    /// A stereo source is the job test's case. 32 bits is IEEE float.
    /// </summary>
    [Theory]
    [InlineData(44_100, 16)]
    [InlineData(16_000, 8)]
    [InlineData(16_000, 32)]
    public void ArchiveRefusesAnythingButMono16KhzPcm16(int rate, int bits)
    {
        var source = Path.Combine(folder, "meeting.wav");
        var destination = Path.Combine(folder, "meeting.m4a");
        var format = bits == 32 ? WaveFormat.CreateIeeeFloatWaveFormat(rate, 1) : new WaveFormat(rate, bits, 1);
        using (var writer = new WaveFileWriter(source, format))
        {
            writer.Write(new byte[3_200], 0, 3_200);
        }

        var error = Assert.Throws<InvalidDataException>(() => WindowsMeetingAudioArchive.Encode(source, destination));

        Assert.Equal("Meeting audio must be mono 16 kHz PCM16.", error.Message);
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public void ArchiveOfAMissingRecordingFailsNamingIt()
    {
        var source = Path.Combine(folder, "absent.wav");

        var error = Assert.Throws<FileNotFoundException>(() => WindowsMeetingAudioArchive.Encode(source, source + ".m4a"));

        Assert.Contains("absent.wav", error.Message);
    }
}
