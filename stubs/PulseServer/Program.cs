// Stand-in for the Pulse service (the HTTPS API that ApiClient calls) and for the MAX app that hands out
// connection codes. Not the real service: it keeps its state in memory, serves HTTPS on loopback with a
// self-signed certificate for localhost (its PEM is written to CertificateFile), and prints a line for each
// request it takes. Settings (command line --Name=value): Port, Timezone, CertificateFile, SubscriptionActive,
// CollectionAllowed, MappingVerified, PilotCollection.
// MAX's side: POST /max/codes issues a connection code; GET /max/sources/{sourceId} shows what a source holds.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Pulse.Frontol.Core;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var settings = builder.Configuration;
var timezone = settings["Timezone"] ?? "Europe/Moscow";
var zone = TimeZoneInfo.FindSystemTimeZoneById(timezone);
bool Setting(string name) => settings.GetValue(name, true);
var certificate = Certificate(settings["CertificateFile"] ?? "pulse.pem");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, settings.GetValue("Port", 5443), listen => listen.UseHttps(certificate)));
var app = builder.Build();

var gate = new object();
var codes = new Dictionary<string, Source?>();
var tokens = new Dictionary<string, Source>();
var sources = new List<Source>();

app.Use(async (context, next) =>
{
    try { await next(); }
    catch (Exception exception) when (exception is JsonException or AgentFault or BadHttpRequestException)
    {
        await Fault(context.Request.Path.Value ?? "", "bad_request", 400).ExecuteAsync(context);
    }
});

app.MapPost("/max/codes", () =>
{
    lock (gate)
    {
        var code = new string(RandomNumberGenerator.GetItems<char>("ABCDEFGHIJKLMNOPQRSTUVWXYZ23456789", 12));
        codes[code] = null;
        Console.WriteLine($"max: code {code} issued");
        return Json(new { Code = code });
    }
});

app.MapGet("/max/sources/{id:guid}", (Guid id) =>
{
    lock (gate)
    {
        if (sources.FirstOrDefault(s => s.Binding.SourceId == id) is not { } source) return Fault("max", "not_found", 404);
        Console.WriteLine($"max: source {id}, {source.Receipts.Count} receipts");
        return Json(new { Receipts = source.Receipts.Values.ToArray(), source.Baselines, source.Heartbeat, source.Applied, source.Duplicate, source.Stale });
    }
});

app.MapPost("/v1/activate", async (HttpRequest request) =>
{
    var activation = await Read<Activation>(request);
    lock (gate)
    {
        if (!codes.TryGetValue(activation.Code, out var used)) return Fault("activate", "invalid_code", 404);
        if (used is not null && used.Activation.ClientNonce != activation.ClientNonce) return Fault("activate", "code_consumed", 409);
        if (used is not null)
        {
            Console.WriteLine($"activate: source {used.Binding.SourceId}, the same activation again");
            return Json(used.Binding);
        }
        if (sources.Any(s => !s.Disconnected && s.Activation.DatabaseIdentity == activation.DatabaseIdentity))
            return Fault("activate", "source_already_registered", 409);
        var source = new Source(activation, new Binding(1, Guid.NewGuid(), Guid.NewGuid(), 1, 0, Wire.Nonce(), timezone, "paired"));
        codes[activation.Code] = source;
        tokens[source.Binding.AccessToken] = source;
        sources.Add(source);
        Console.WriteLine($"activate: source {source.Binding.SourceId} paired");
        return Json(source.Binding);
    }
});

app.MapGet("/v1/status", (HttpRequest request) =>
{
    lock (gate)
    {
        if (Owner(request) is not { } source) return Fault("status", "token_revoked", 401);
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
        var registers = source.Registers.Select(r => new RegisterStatus(r.Register.ExternalId, r.Register.Name, r.BaselineId, "full",
            today.AddDays(-6), today, r.CompletedAt, r.CompletedAt is not null)).ToArray();
        var binding = source.Binding;
        Console.WriteLine($"status: source {binding.SourceId}, scope {source.ScopeVersion}, {registers.Length} registers");
        return Json(new SourceStatus(1, binding.InstallationId, binding.SourceId, binding.WriteEpoch, source.ScopeVersion, "paired", timezone,
            Setting("SubscriptionActive"), Setting("CollectionAllowed"), Setting("MappingVerified"), false,
            registers.Length > 0 && registers.All(r => r.BaselineComplete), registers, null, Setting("PilotCollection")));
    }
});

app.MapPost("/v1/scope", async (HttpRequest request) =>
{
    var scope = await Read<Scope>(request);
    lock (gate)
    {
        if (Owned(request, scope.InstallationId, scope.SourceId, scope.WriteEpoch, out var source) is { } fault) return fault;
        if (scope.ScopeVersion != source.ScopeVersion + 1) return Fault("scope", "scope_mismatch", 409);
        if (!scope.Accepted || scope.Registers.Length > 64) return Fault("scope", "bad_request", 400);
        source.Registers = scope.Registers.Select(r => source.Registers.FirstOrDefault(s => s.Register == r) ?? new ScopedRegister(r, Guid.NewGuid())).ToList();
        source.ScopeVersion = scope.ScopeVersion;
        Console.WriteLine($"scope: source {scope.SourceId}, version {scope.ScopeVersion}, registers {string.Join(',', scope.Registers.Select(r => r.ExternalId))}");
        return Results.NoContent();
    }
});

app.MapPost("/v1/batches", async (HttpRequest request) =>
{
    var batch = await Read<Batch>(request);
    lock (gate)
    {
        if (Owned(request, batch.InstallationId, batch.SourceId, batch.WriteEpoch, out var source) is { } fault) return fault;
        if (batch.ScopeVersion != source.ScopeVersion) return Fault("batch", "scope_mismatch", 409);
        int applied = 0, duplicate = 0, stale = 0;
        foreach (var receipt in batch.Receipts)
        {
            if (!source.Receipts.TryGetValue(receipt.ExternalDocumentId, out var known) || receipt.Revision > known.Revision)
            {
                source.Receipts[receipt.ExternalDocumentId] = receipt;
                applied++;
            }
            else if (receipt.Revision == known.Revision) duplicate++;
            else stale++;
        }
        foreach (var baseline in batch.Baselines)
        {
            source.Baselines.Add(baseline);
            if (baseline.Complete && source.Registers.FirstOrDefault(r => r.Register.ExternalId == baseline.RegisterExternalId && r.BaselineId == baseline.BaselineId) is { } register)
                register.CompletedAt = DateTimeOffset.UtcNow;
        }
        (source.Applied, source.Duplicate, source.Stale) = (source.Applied + applied, source.Duplicate + duplicate, source.Stale + stale);
        Console.WriteLine($"batch {batch.BatchId} ({batch.Purpose}): applied {applied}, duplicate {duplicate}, stale {stale}, baselines {batch.Baselines.Length}");
        return Json(new Ack(1, batch.BatchId, applied, duplicate, stale));
    }
});

app.MapPost("/v1/heartbeat", async (HttpRequest request) =>
{
    var heartbeat = await Read<Heartbeat>(request);
    lock (gate)
    {
        if (Owned(request, heartbeat.InstallationId, heartbeat.SourceId, heartbeat.WriteEpoch, out var source) is { } fault) return fault;
        source.Heartbeat = heartbeat;
        Console.WriteLine($"heartbeat: source {heartbeat.SourceId}, last read {heartbeat.LastReadAt:O}, queue {heartbeat.QueueSize}, recovery {heartbeat.RecoveryNeeded} {heartbeat.RecoveryId}, error {heartbeat.ErrorCode}");
        return Results.NoContent();
    }
});

app.MapPost("/v1/rotate", async (HttpRequest request) =>
{
    var rotation = await Read<Rotation>(request);
    lock (gate)
    {
        // The same RotationId again, even with the token it replaced, gets the same new token.
        if (tokens.GetValueOrDefault(Token(request)) is { Disconnected: false } retried && retried.Rotations.TryGetValue(rotation.RotationId, out var again))
        {
            Console.WriteLine($"rotate: source {rotation.SourceId}, the same rotation again");
            return Json(new Rotated(again, rotation.InstallationId, rotation.SourceId, rotation.WriteEpoch));
        }
        if (Owned(request, rotation.InstallationId, rotation.SourceId, rotation.WriteEpoch, out var source) is { } fault) return fault;
        var token = Wire.Nonce();
        source.Rotations[rotation.RotationId] = token;
        source.Binding = source.Binding with { AccessToken = token };
        tokens[token] = source;
        Console.WriteLine($"rotate: source {rotation.SourceId}, old token revoked");
        return Json(new Rotated(token, rotation.InstallationId, rotation.SourceId, rotation.WriteEpoch));
    }
});

app.MapPost("/v1/disconnect", async (HttpRequest request) =>
{
    var owned = await Read<Owned>(request);
    lock (gate)
    {
        if (Owned(request, owned.InstallationId, owned.SourceId, owned.WriteEpoch, out var source) is { } fault) return fault;
        source.Disconnected = true;
        Console.WriteLine($"disconnect: source {owned.SourceId}, token revoked");
        return Results.NoContent();
    }
});

Console.WriteLine($"Pulse stand-in on https://localhost:{settings.GetValue("Port", 5443)}/, timezone {timezone}");
app.Run();

static string Token(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";

// The live source whose current token the request carries, or null: an unknown, replaced or disconnected token.
Source? Owner(HttpRequest request) =>
    tokens.GetValueOrDefault(Token(request)) is { Disconnected: false } source && source.Binding.AccessToken == Token(request) ? source : null;

IResult? Owned(HttpRequest request, Guid installationId, Guid sourceId, int writeEpoch, out Source source)
{
    source = Owner(request)!;
    if (source is null) return Fault(request.Path.Value ?? "", "token_revoked", 401);
    if (installationId != source.Binding.InstallationId || sourceId != source.Binding.SourceId) return Fault(request.Path.Value ?? "", "bad_request", 400);
    return writeEpoch != source.Binding.WriteEpoch ? Fault(request.Path.Value ?? "", "stale_epoch", 409) : null;
}

static async Task<T> Read<T>(HttpRequest request) => Wire.Parse<T>(await new StreamReader(request.Body).ReadToEndAsync());
static IResult Json(object value, int status = 200) => Results.Text(Wire.Serialize(value), "application/json", statusCode: status);
static IResult Fault(string call, string code, int status)
{
    Console.WriteLine($"{call}: refused, {code}");
    return Json(new { Code = code }, status);
}

static X509Certificate2 Certificate(string pemFile)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    File.WriteAllText(pemFile, created.ExportCertificatePem());
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
}

sealed class Source(Activation activation, Binding binding)
{
    public Activation Activation { get; } = activation;
    public Binding Binding { get; set; } = binding;
    public bool Disconnected { get; set; }
    public int ScopeVersion { get; set; }
    public List<ScopedRegister> Registers { get; set; } = [];
    public Dictionary<Guid, Receipt> Receipts { get; } = [];
    public List<Baseline> Baselines { get; } = [];
    public Heartbeat? Heartbeat { get; set; }
    public int Applied { get; set; }
    public int Duplicate { get; set; }
    public int Stale { get; set; }
    public Dictionary<Guid, string> Rotations { get; } = [];
}

sealed class ScopedRegister(Register register, Guid baselineId)
{
    public Register Register { get; } = register;
    public Guid BaselineId { get; } = baselineId;
    public DateTimeOffset? CompletedAt { get; set; }
}
