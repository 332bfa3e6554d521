// Stand-in for the platform API server (LauncherApiDefaults.ProductionApiBaseUrl), which can't be
// reached here. It serves the four paths that PlatformApiClient calls from platform-data.json, read
// again on every request, and signs launch manifests with an Ed25519 key made at start-up under a
// key id of its own: the launcher does not trust it, so a join through it carries a warning.
using System.Text.Json;
using Launcher.Api;
using Launcher.Core.Models;
using Launcher.Infrastructure;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

const string KeyId = "platform-api-stand-in";
const string Algorithm = "ed25519";
var key = new Ed25519PrivateKeyParameters(new SecureRandom());
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var dataPath = Path.Combine(app.Environment.ContentRootPath, "platform-data.json");

PlatformData Data() => JsonSerializer.Deserialize<PlatformData>(File.ReadAllText(dataPath), JsonSerializerOptions.Web)
                       ?? throw new InvalidOperationException($"{dataPath} is empty.");

app.MapGet(PlatformApiClient.ConfigPath, () => Results.Json(Data().Config));

app.MapGet(PlatformApiClient.LatestReleasePath, () => Results.Json(Data().Release));

app.MapGet(string.Format(PlatformApiClient.LaunchManifestPath, "{id}"), (string id) =>
{
    var server = Data().Servers.FirstOrDefault(entry => entry.Id == id);
    if (server is null)
        return Results.NotFound();

    var mods = server.Mods ?? [];
    var manifest = new LaunchManifest(
        server.Id,
        server.GameId,
        new LaunchManifestFields(server.Host, server.Port, server.Password, mods.Select(mod => new ModReference(mod.ExternalId, mod.Name)).ToList()),
        DateTimeOffset.UtcNow.AddMinutes(5),
        KeyId,
        Algorithm,
        null);
    var signer = new Ed25519Signer();
    signer.Init(true, key);
    var payload = ManifestVerifier.SignedPayload(manifest);
    signer.BlockUpdate(payload, 0, payload.Length);
    var signature = Convert.ToBase64String(signer.GenerateSignature());
    return Results.Json(new LaunchManifestDto(server.Id, server.GameId, server.Host, server.Port, server.Password, mods,
        manifest.ExpiresAt, KeyId, Algorithm, signature));
});

app.MapPost(PlatformApiClient.AnalyticsEventsPath, (AnalyticsEventRequestDto request) =>
{
    Console.WriteLine($"analytics event={request.Event} game={request.GameId} version={request.LauncherVersion} platform={request.Platform}");
    return Results.Accepted();
});

app.Run();

internal sealed record StandInServer(string Id, string GameId, string Host, int Port, string? Password, List<ModReferenceDto>? Mods);

internal sealed record PlatformData(JsonElement Config, JsonElement Release, List<StandInServer> Servers);
