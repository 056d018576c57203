/*
 * Runs whole jobs end to end: each test sets up a Stage, starts IngestServer and Example runs as
 * separate processes, types lines into the app and checks the items in the server's output file.
 * Crashes are typed into one run and looked for in what a later run sends, and Tombstone
 * hand-encodes protobuf bytes for AndroidTombstone.Read.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using static MelneVex.Diagnostics.Tests.Stage;

namespace MelneVex.Diagnostics.Tests;

/// <summary>One test a job, run as the example app and the stub server run it.</summary>
public class JobTests
{
    [Fact]
    public void ConfiguringRefusesAnUnsafeEndpointAnEmptyKeyAndNoStorage()
    {
        var key = Guid.NewGuid();
        var endpoint = new Uri("https://localhost/v1/diagnostics");
        using var factory = LoggerFactory.Create(logging =>
        {
            // These calls sit inside the builder callback because the extension method needs that
            // builder. The refusals expected here are an http scheme, any query string, an empty
            // key and a storage size of 0.
            Assert.Throws<ArgumentException>(() => logging.AddMelneVexDiagnostics(new Uri("http://localhost/v1/diagnostics"), key));
            Assert.Throws<ArgumentException>(() => logging.AddMelneVexDiagnostics(new Uri("https://localhost/v1/diagnostics?project=1"), key));
            Assert.Throws<ArgumentException>(() => logging.AddMelneVexDiagnostics(endpoint, Guid.Empty));
            Assert.Throws<ArgumentOutOfRangeException>(() => logging.AddMelneVexDiagnostics(endpoint, key, 0));
        });
    }

    [Fact]
    public void TypedLinesReachTheServerAsInfoItemsOfOneSession()
    {
        using var stage = new Stage();
        stage.StartServer();
        var app = stage.StartApp();
        app.StandardInput.WriteLine("first");
        app.StandardInput.WriteLine("second");
        // Waits for both items to arrive before End closes input; End's exit code of 0 shows that
        // end of input finishes the app normally.
        Until(() => stage.Items().Count == 2);
        Assert.Equal(0, End(app));

        var items = stage.Items();
        Assert.Equal(["first", "second"], items.Select(item => Text(item, "message")));
        Assert.All(items, item =>
        {
            Assert.Equal("info", Text(item, "level"));
            // These values come from the entry assembly through AppInfo: a version of 1.0.7.x
            // gives "1.0.7" through ToString(3) and build 7 through Version.Build.
            Assert.Equal("MelneVex.Example", Text(item, "package"));
            Assert.Equal("1.0.7", Text(item, "version"));
            Assert.Equal(7, item.GetProperty("buildNumber").GetInt32());
        });
        Assert.Single(items.Select(item => Text(item, "sessionId")).Distinct());
    }

    [Fact]
    public void AManagedCrashIsSentOnTheNextStart()
    {
        using var stage = new Stage();
        stage.StartServer();
        Assert.NotEqual(0, End(stage.StartApp(), "crash"));

        // The crash comes only from the second run, the one that SendUntilDone starts. The
        // predicate overload of Single also fails if a second fatal item shows up.
        var crash = Assert.Single(stage.SendUntilDone(), item => Text(item, "level") == "fatal");
        Assert.Equal("System.InvalidOperationException", Text(crash, "crashType"));
        Assert.False(string.IsNullOrWhiteSpace(Text(crash, "stack")));
    }

    [Fact]
    public void AnAbortIsSentOnTheNextStartAndANormalRunLeavesNoCrash()
    {
        using var stage = new Stage();
        stage.StartServer();
        // The normal run goes first, so any crash it wrongly left behind would show as a second
        // fatal item.
        Assert.Equal(0, End(stage.StartApp(), "a normal run"));
        Assert.NotEqual(0, End(stage.StartApp(), "abort"));

        var crash = Assert.Single(stage.SendUntilDone(), item => Text(item, "level") == "fatal");
        Assert.Equal("iOS native crash SIGABRT", Text(crash, "crashType"));
        var frames = crash.GetProperty("nativeFrames").EnumerateArray().ToList();
        Assert.NotEmpty(frames);
        Assert.All(frames, frame => Assert.Equal("macho", Text(frame, "format")));
    }

    [Fact]
    public void NothingIsLostWhileTheServerIsDownOrRefusesTheKey()
    {
        using var stage = new Stage();
        var app = stage.StartApp();
        app.StandardInput.WriteLine("kept");
        // The line waits three seconds with no server at all before one starts.
        Thread.Sleep(3000);
        // This server expects a fresh random key, so it answers the app's key with 401, which then
        // shows in the server's console log.
        stage.StartServer(Guid.NewGuid());
        Until(() => stage.ServerLogged(" - 401 "));
        stage.StopServer();
        stage.StartServer();
        Until(() => stage.Items().Count == 1);
        End(app);

        // Exactly one "kept" item must arrive: it outlasted both the missing server and the
        // refused key, and it was not duplicated.
        Assert.Equal("kept", Text(Assert.Single(stage.Items()), "message"));
    }

    [Fact]
    public void AnAndroidTombstoneGivesTheFramesOfTheCrashingThread()
    {
        // Field 6 names thread 42 as the crashing one, so thread 41's libc frame must not appear.
        var tombstone = Tombstone.Message(
            Tombstone.Number(1, 1),
            Tombstone.Thread(16, 41, Tombstone.Frame(0x10, "/system/lib64/libc.so")),
            Tombstone.Thread(16, 42,
                Tombstone.Frame(0x1234, "/data/app/lib/arm64/libapp.so", Tombstone.Text(4, "crash_here"), Tombstone.Text(8, "abcdef0123456789")),
                Tombstone.Frame(0x5678, "libm.so")),
            Tombstone.Number(6, 42));

        var frames = AndroidTombstone.Read(new MemoryStream(tombstone));

        // The expected modules drop the directory part of the path. The second frame has no name
        // or build-id field, so its debug id is null.
        Assert.Equal(
            [new NativeCrashFrame("elf", "arm64", "libapp.so", "abcdef0123456789", 0x1234, "crash_here"),
             new NativeCrashFrame("elf", "arm64", "libm.so", null!, 0x5678)],
            frames!);
    }
}

/// <summary>Writes the protobuf fields of a tombstone that AndroidTombstone reads.</summary>
internal static class Tombstone
{
    public static byte[] Message(params byte[][] fields) => fields.SelectMany(field => field).ToArray();
    /// <summary>
    /// The tag is field &lt;&lt; 3 with wire type 0; for example, Number(6, 42) encodes as 0x30
    /// 0x2A.
    /// </summary>
    public static byte[] Number(int field, ulong value) => [.. Varint((ulong)field << 3), .. Varint(value)];
    /// <summary>
    /// Wire type 2 is written as tag, varint length, then body; field 16's tag of 130 encodes as
    /// 0x82 0x01.
    /// </summary>
    public static byte[] Bytes(int field, byte[] body) => [.. Varint((ulong)field << 3 | 2), .. Varint((ulong)body.Length), .. body];
    public static byte[] Text(int field, string text) => Bytes(field, Encoding.UTF8.GetBytes(text));

    /// <summary>A threads map entry (16, or 25 for guest threads): the id, then the thread's frames.</summary>
    public static byte[] Thread(int field, ulong id, params byte[][] frames) =>
        Bytes(field, Message(Number(1, id), Bytes(2, Message(frames))));

    public static byte[] Frame(ulong pc, string file, params byte[][] more) =>
        Bytes(4, Message([Number(1, pc), Text(6, file), .. more]));

    /// <summary>
    /// Base-128 varint: the low 7 bits go first, and the high bit is set on every byte except the
    /// last, so 300 gives 0xAC, 0x02.
    /// </summary>
    private static IEnumerable<byte> Varint(ulong value)
    {
        for (; value >= 128; value >>= 7)
            yield return (byte)(value | 128);
        yield return (byte)value;
    }
}
