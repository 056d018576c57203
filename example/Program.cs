// The app's part, as a MAUI app's MauiProgram does it: starts the diagnostics with the endpoint,
// the ingest key and, optionally, the storage size in MB, then logs each line typed.
// "crash" ends it with an unhandled exception, "abort" with a native crash.
using System.Runtime.InteropServices;
using MelneVex.Diagnostics;
using Microsoft.Extensions.Logging;

var endpoint = new Uri(args[0]);
var ingestKey = Guid.Parse(args[1]);
using var factory = LoggerFactory.Create(logging =>
{
    if (args.Length > 2)
        logging.AddMelneVexDiagnostics(endpoint, ingestKey, int.Parse(args[2]));
    else
        logging.AddMelneVexDiagnostics(endpoint, ingestKey);
});
var logger = factory.CreateLogger(HubDiagnostics.LogCategory);

for (string? line; (line = Console.ReadLine()) is not null;)
{
    if (line == "crash")
        throw new InvalidOperationException("Crash typed into the example.");
    if (line == "abort")
        abort();
    logger.LogInformation("{Line}", line);
}

[DllImport("libc")]
static extern void abort();
