// Stands in for the ingestion server: takes batches of diagnostic items as POSTs at --path, on the
// HTTPS address of --urls with the PEM certificate of Kestrel's own settings
// (--Kestrel:Certificates:Default:Path and :KeyPath). 401 unless X-Diagnostics-Key is --key, 400
// unless the body is a JSON array; else the batch is written as one line of JSON to --out, or to
// standard output.
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var key = app.Configuration["key"] ?? throw new ArgumentException("--key is required");
var output = app.Configuration["out"];
var gate = new object();

app.MapPost(app.Configuration["path"] ?? "/", async (HttpRequest request) =>
{
    if (request.Headers["X-Diagnostics-Key"] != key)
        return Results.Unauthorized();
    JsonElement batch;
    try { batch = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body); }
    catch (JsonException) { return Results.BadRequest(); }
    if (batch.ValueKind != JsonValueKind.Array)
        return Results.BadRequest();
    var line = JsonSerializer.Serialize(batch) + Environment.NewLine;
    lock (gate)
    {
        if (output is null)
            Console.Write(line);
        else
            File.AppendAllText(output, line);
    }
    return Results.Ok();
});

app.Run();
