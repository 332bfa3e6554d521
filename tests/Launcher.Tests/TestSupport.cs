/*
 * Shared helpers: a self-deleting temp folder, an HTTP handler that records every request and
 * answers from a callback, and a factory for server summaries with overridable defaults.
 */
using System.Net;
using System.Text;
using Launcher.Core.Models;

namespace Launcher.Tests;

public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own new folder with the launcher-tests- prefix, so tests never
    /// share files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("launcher-tests-").FullName;

    public string File(string name) => Path.Combine(Root, name);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>Answers the client's requests from the test and records them.</summary>
public sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read as a string at send time, so assertions can inspect it afterwards; a
        // request without content is recorded with a null body.
        Requests.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
        return respond(request);
    }
}

public static class Make
{
    /// <summary>
    /// Every summary is for dayz in region EU on port 2302; only the named parameters vary.
    /// </summary>
    public static ServerSummary Server(string id, string name = "Server", string map = "chernarus", int players = 0,
        int maxPlayers = 60, int mods = 0, bool modded = false, bool verified = false, string host = "play.example.net") =>
        new(id, "dayz", name, map, "EU", new ServerEndpoint(host, 2302), players, maxPlayers, mods, modded, verified);
}
