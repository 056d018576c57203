/*
 * Checks the rules the jobs rest on. Capture files go straight into NativeFolder, each named by
 * '|'-separated parts plus ".bin", with a body of 8-byte little-endian fields, and a later run
 * must send only the valid ones. The queue test overfills a 1 MB store, and the tombstone tests
 * feed Tombstone-built bytes to AndroidTombstone.Read.
 */
using System.Text;
using static MelneVex.Diagnostics.Tests.Stage;

namespace MelneVex.Diagnostics.Tests;

/// <summary>The rules that the jobs rest on: recovery of capture files, the queue's limits and
/// order, and tombstone decoding.</summary>
public class RuleTests
{
    [Fact]
    public void RecoverySendsValidCaptureFilesAndDeletesTheRest()
    {
        using var stage = new Stage();
        Directory.CreateDirectory(stage.NativeFolder);
        Guid v1 = Guid.NewGuid(), v2 = Guid.NewGuid();
        // These are the bytes 0xa0 to 0xaf, expected back as the lowercase hex string
        // a0a1a2a3a4a5a6a7a8a9aaabacadaeaf.
        var debugId = Enumerable.Range(0xa0, 16).Select(value => (byte)value).ToArray();
        // The name parts are the session Guid in N format, the build and the version; the second
        // file also adds model and OS version. The last two fields are expected in the stack as PC
        // and LR.
        Capture(stage, $"{v1:N}|3|2.1.0", Fields(11, 1, Now, 0xabc, 0xdef));
        Capture(stage, $"{v2:N}|4|2.2.0|iPhone15,2|17.5", [.. Fields(0x485542535441434B, 6, 0, Now, 2),
            .. Frame(0x1000, debugId, 2, "App"), .. Frame(0x2000, new byte[16], 3, "libsystem_c.dylib")]);
        // Each of these three files differs from the first one: the first has four name parts, the
        // second eight trailing zero bytes, and the third a first field of 9 instead of 11. The
        // count of two below expects none of them to be sent.
        Capture(stage, $"{Guid.NewGuid():N}|7|2.3.0|model", Fields(11, 1, Now, 0xabc, 0xdef));
        Capture(stage, $"{Guid.NewGuid():N}|5|2.4.0", [.. Fields(11, 1, Now, 0xabc, 0xdef), 0, 0, 0, 0, 0, 0, 0, 0]);
        Capture(stage, $"{Guid.NewGuid():N}|6|2.5.0", Fields(9, 1, Now, 0xabc, 0xdef));
        stage.StartServer();

        var crashes = stage.SendUntilDone().Where(item => Text(item, "level") == "fatal").ToList();

        Assert.Equal(2, crashes.Count);
        var first = crashes.Single(item => Text(item, "sessionId") == v1.ToString());
        Assert.Equal(("iOS native crash SIGSEGV", 3, "2.1.0"), (Text(first, "crashType"), first.GetProperty("buildNumber").GetInt32(), Text(first, "version")));
        Assert.Contains("PC 0xabc LR 0xdef", Text(first, "stack"));
        var second = crashes.Single(item => Text(item, "sessionId") == v2.ToString());
        Assert.Equal(("iOS native crash SIGABRT", 4, "2.2.0", "iPhone15,2"),
            (Text(second, "crashType"), second.GetProperty("buildNumber").GetInt32(), Text(second, "version"), Text(second, "deviceModel")));
        Assert.Equal(
            [("arm64e", "App", "a0a1a2a3a4a5a6a7a8a9aaabacadaeaf", 0x1000ul), ("x86_64", "libsystem_c.dylib", null, 0x2000ul)],
            second.GetProperty("nativeFrames").EnumerateArray()
                .Select(frame => (Text(frame, "architecture"), Text(frame, "module"), Text(frame, "debugId"), frame.GetProperty("address").GetUInt64())));
        // Only the capture file of the last run itself is left.
        Assert.Single(Directory.GetFiles(stage.NativeFolder));
    }

    [Fact]
    public void AFullQueueDropsTheOldestLogsButNoCrashAndSendsCrashesFirst()
    {
        using var stage = new Stage();
        // A crashed run with storage "1" (MB) comes first. A second 1 MB run then gets 600 lines
        // of about 2,005 characters each, roughly 1.2 MB, which is more than its store holds.
        Assert.NotEqual(0, End(stage.StartApp("1"), "crash"));
        var lines = Enumerable.Range(0, 600).Select(index => $"{index:D4} {new string('x', 2000)}").ToArray();
        Assert.Equal(0, End(stage.StartApp("1"), lines));
        stage.StartServer();

        stage.SendUntilDone();

        var batches = stage.Batches();
        // No batch may be empty or hold more than 24 items, and the crash must lead the first
        // batch even though the logs were queued later.
        Assert.All(batches, batch => Assert.InRange(batch.Length, 1, 24));
        Assert.Equal("fatal", Text(batches[0][0], "level"));
        Assert.Single(stage.Items(), item => Text(item, "level") == "fatal");
        // Only the long lines pass the length filter, which drops the "done" line; the first four
        // characters give each line's index.
        var kept = stage.Items().Select(item => Text(item, "message")!).Where(message => message.Length > 2000)
            .Select(message => int.Parse(message[..4])).ToList();
        Assert.InRange(kept.Count, 300, 500);
        // The kept lines must be an unbroken tail, in order: if 400 are kept, their indices are
        // 200 to 599.
        Assert.Equal(Enumerable.Range(600 - kept.Count, kept.Count), kept);
    }

    [Fact]
    public void TombstoneFallsBackToGuestThreadsOnlyWhenTheMainListHasNoFrames()
    {
        byte[] Crash(params byte[][] threads) =>
            Tombstone.Message([Tombstone.Number(1, 1), Tombstone.Number(24, 3), Tombstone.Number(6, 42), .. threads]);
        var guest = Tombstone.Thread(25, 42, Tombstone.Frame(0x20, "guest.so"));

        // Both lists hold thread 42, which field 6 names as the crashing thread. The main list
        // wins when it has a frame, and the guest list is used only when thread 42's main entry
        // has none.
        var both = AndroidTombstone.Read(new MemoryStream(Crash(Tombstone.Thread(16, 42, Tombstone.Frame(0x10, "main.so")), guest)));
        var onlyGuest = AndroidTombstone.Read(new MemoryStream(Crash(Tombstone.Thread(16, 42), guest)));

        Assert.Equal(("arm64", "main.so"), (Assert.Single(both!).Architecture, both![0].Module));
        Assert.Equal(("x86_64", "guest.so"), (Assert.Single(onlyGuest!).Architecture, onlyGuest![0].Module));
    }

    [Fact]
    public void TombstoneWithoutCrashingThreadOrOver4MiBGivesNull()
    {
        var thread = Tombstone.Thread(16, 0, Tombstone.Frame(0x10, "main.so"));

        Assert.Null(AndroidTombstone.Read(new MemoryStream(thread)));
        // The 4 << 20 zero bytes push the input past 4 MiB. Zero bytes read as fields throw in the
        // next test, so getting null here means the size check happens before those bytes are
        // decoded.
        Assert.Null(AndroidTombstone.Read(new MemoryStream([.. Tombstone.Number(6, 42), .. thread, .. new byte[4 << 20]])));
    }

    [Fact]
    public void TruncatedTombstoneOrZeroFieldNumberThrows()
    {
        var thread = Tombstone.Thread(16, 42, Tombstone.Frame(0x10, "main.so"));

        // Dropping the last three bytes leaves the thread entry shorter than its length prefix.
        // The bytes 0, 1 form a tag whose field number is 0.
        Assert.Throws<InvalidDataException>(() => AndroidTombstone.Read(new MemoryStream([.. Tombstone.Number(6, 42), .. thread[..^3]])));
        Assert.Throws<InvalidDataException>(() => AndroidTombstone.Read(new MemoryStream([.. Tombstone.Number(6, 42), 0, 1])));
    }

    private static void Capture(Stage stage, string name, byte[] data) =>
        File.WriteAllBytes(Path.Combine(stage.NativeFolder, name + ".bin"), data);

    /// <summary>Capture file fields, 8 bytes each, little-endian.</summary>
    private static byte[] Fields(params ulong[] fields) => fields.SelectMany(BitConverter.GetBytes).ToArray();
    private static ulong Now => (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Each frame is 96 bytes: an 8-byte address, a 16-byte debug id, an 8-byte architecture, and
    /// the image name NUL-padded to 64 bytes. PadRight does not shorten longer names.
    /// </summary>
    private static byte[] Frame(ulong address, byte[] debugId, ulong architecture, string image) =>
        [.. BitConverter.GetBytes(address), .. debugId, .. BitConverter.GetBytes(architecture),
         .. Encoding.UTF8.GetBytes(image.PadRight(64, '\0'))];
}
