/*
 * Registers a diagnostics logging provider after checking the ingestion endpoint, ingest key and
 * storage limit. The shorter overload uses a 10-megabyte limit. The longer one converts megabytes
 * to bytes, starts the client, and adds it as a provider filtered to Debug for one category.
 * Registration is skipped when start returns null or that same instance is already registered.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Diagnostics;

public static class HubDiagnostics
{
    private const int DefaultMaxStorageMegabytes = 10;
    public const string LogCategory = "MelneVex.Mobile";

    public static Guid SessionId { get; } = Guid.NewGuid();

    public static ILoggingBuilder AddMelneVexDiagnostics(
        this ILoggingBuilder logging,
        Uri endpoint,
        Guid ingestKey) =>
        AddMelneVexDiagnostics(logging, endpoint, ingestKey, DefaultMaxStorageMegabytes);

    public static ILoggingBuilder AddMelneVexDiagnostics(
        this ILoggingBuilder logging,
        Uri endpoint,
        Guid ingestKey,
        int maxStorageMegabytes)
    {
        ArgumentNullException.ThrowIfNull(logging);
        ArgumentNullException.ThrowIfNull(endpoint);

        // The endpoint must be absolute HTTPS with no user info, query string or fragment.
        if (!endpoint.IsAbsoluteUri ||
            endpoint.Scheme != Uri.UriSchemeHttps ||
            endpoint.UserInfo.Length != 0 ||
            endpoint.Query.Length != 0 ||
            endpoint.Fragment.Length != 0)
            throw new ArgumentException(
                "Use the full HTTPS ingestion URL without credentials, a query, or a fragment.",
                nameof(endpoint));

        if (ingestKey == Guid.Empty)
            throw new ArgumentException("A project ingest key is required.", nameof(ingestKey));

        ArgumentOutOfRangeException.ThrowIfLessThan(maxStorageMegabytes, 1, nameof(maxStorageMegabytes));
        // The long multipliers prevent int overflow; for example, 10 gives 10,485,760 bytes.
        var maxStorageBytes = maxStorageMegabytes * 1024L * 1024L;

        var hub = DiagnosticsClient.Start(endpoint, ingestKey, maxStorageBytes);
        // Comparing registered instances stops a repeated call that returns the same hub from
        // adding it twice.
        if (hub is not null && !logging.Services.Any(service => service.ImplementationInstance == hub))
        {
            logging.AddProvider(hub);
            logging.AddFilter<DiagnosticsClient>(LogCategory, LogLevel.Debug);
        }

        return logging;
    }
}
