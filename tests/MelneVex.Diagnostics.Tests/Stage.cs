/*
 * Gives each test a temp folder that every process it starts uses as XDG_DATA_HOME, plus a free
 * port and a self-signed localhost certificate shared by all stages. StartServer runs
 * IngestServer, which writes batches to received.jsonl, and StartApp runs Example against that
 * port with Key. Batches and Items read that file back while Until polls. Dispose kills every
 * started process before deleting the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace MelneVex.Diagnostics.Tests;

/// <summary>One test's data folder, stub server and runs of the example app, each in a process of
/// its own, since the client is one per process.</summary>
internal sealed class Stage : IDisposable
{
    private static readonly Lazy<(string Certificate, string Key)> Pem = new(CreatePem);
    private readonly string _folder = Directory.CreateTempSubdirectory("melnevex-").FullName;
    private readonly int _port = FreePort();
    /// <summary>
    /// The server's output event writes to this log and ServerLogged reads it, so both take the
    /// lock.
    /// </summary>
    private readonly StringBuilder _serverLog = new();
    private readonly List<Process> _processes = [];
    private Process? _server;

    public Guid Key { get; } = Guid.NewGuid();
    /// <summary>
    /// FileSystem.AppDataDirectory is LocalApplicationData (here _folder, by way of XDG_DATA_HOME)
    /// plus the package name MelneVex.Example.
    /// </summary>
    public string NativeFolder => Path.Combine(_folder, "MelneVex.Example", "hub-diagnostics", "native");
    private string Received => Path.Combine(_folder, "received.jsonl");

    public void StartServer(Guid? key = null)
    {
        // Passing a key other than Key makes the server refuse the app with 401.
        _server = Start("IngestServer", "--urls", $"https://localhost:{_port}", "--path", "/v1/diagnostics",
            "--key", (key ?? Key).ToString(), "--out", Received,
            "--Kestrel:Certificates:Default:Path", Pem.Value.Certificate, "--Kestrel:Certificates:Default:KeyPath", Pem.Value.Key);
        _server.OutputDataReceived += (_, line) => { lock (_serverLog) _serverLog.AppendLine(line.Data); };
        Until(() =>
        {
            try { using var client = new TcpClient("localhost", _port); return true; }
            catch (SocketException) { return false; }
        });
    }

    public void StopServer()
    {
        // Kill(true) ends the whole process tree. Waiting for exit keeps a later StartServer on
        // the same port from overlapping with this one.
        _server!.Kill(true);
        _server.WaitForExit();
    }

    public bool ServerLogged(string text) { lock (_serverLog) return _serverLog.ToString().Contains(text); }

    public Process StartApp(params string[] storage) =>
        Start("Example", [$"https://localhost:{_port}/v1/diagnostics", Key.ToString(), .. storage]);

    /// <summary>Types the lines into a new run of the example, ends its input and gives its exit code.</summary>
    public static int End(Process app, params string[] lines)
    {
        foreach (var line in lines)
            app.StandardInput.WriteLine(line);
        // Closing input makes the example's ReadLine return null, which ends its loop. If the app
        // has not exited within 60 seconds, the test fails.
        app.StandardInput.Close();
        Assert.True(app.WaitForExit(60_000));
        return app.ExitCode;
    }

    /// <summary>Starts the example, types "done" and gives all that the server has received once
    /// that line is there.</summary>
    public List<JsonElement> SendUntilDone()
    {
        var app = StartApp();
        app.StandardInput.WriteLine("done");
        Until(() => Items().Any(item => Text(item, "message") == "done"));
        // The returned list is the whole received file from every run of this stage, not only from
        // this run.
        End(app);
        return Items();
    }

    public List<JsonElement[]> Batches() => File.Exists(Received)
        ? File.ReadAllText(Received).Split('\n').SkipLast(1)
            .Select(line => JsonDocument.Parse(line).RootElement.EnumerateArray().ToArray()).ToList()
        : [];

    public List<JsonElement> Items() => Batches().SelectMany(batch => batch).ToList();

    public static string? Text(JsonElement item, string name) => item.GetProperty(name).GetString();

    public static void Until(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(100);
        }
    }

    private Process Start(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["XDG_DATA_HOME"] = _folder, ["SSL_CERT_FILE"] = Pem.Value.Certificate },
        };
        // The program's dll path comes from the test assembly's metadata entry that has the same
        // key; Single throws if there is no such entry or more than one.
        start.ArgumentList.Add(typeof(Stage).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == program).Value!);
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        // Output and error are read asynchronously so that a full pipe never blocks the child.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
        return process;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static (string, string) CreatePem()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        // The subject alternative name lets hostname checks pass for localhost, and the CA basic
        // constraints let the certificate act as its own trust anchor. Validity starts a day back.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var folder = Directory.CreateTempSubdirectory("melnevex-pem-").FullName;
        var paths = (Path.Combine(folder, "cert.pem"), Path.Combine(folder, "key.pem"));
        File.WriteAllText(paths.Item1, certificate.ExportCertificatePem());
        File.WriteAllText(paths.Item2, rsa.ExportPkcs8PrivateKeyPem());
        return paths;
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            // Processes are ended before the folder is deleted, so none is still writing into it.
            process.Kill(true);
            process.WaitForExit();
        }
        Directory.Delete(_folder, true);
    }
}
