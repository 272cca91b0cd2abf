using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Pulse.Frontol.Core;

// The agent's link to the Pulse service: JSON with Wire.Json, the access token as a bearer token.
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient http;

    public ApiClient(Uri server)
    {
        // Only absolute https addresses with no user info, query or fragment are accepted.
        if (!server.IsAbsoluteUri || server.Scheme != Uri.UriSchemeHttps || server.UserInfo.Length > 0 || server.Query.Length > 0 || server.Fragment.Length > 0)
            throw new AgentFault("endpoint_not_secure");
        http = new HttpClient { BaseAddress = new Uri(server.AbsoluteUri.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(60) };
    }

    public async Task<Binding> Activate(Activation activation, CancellationToken ct) =>
        Parse<Binding>(await Send(HttpMethod.Post, "v1/activate", Wire.Serialize(activation), null, ct));

    public async Task<SourceStatus> Status(string accessToken, CancellationToken ct = default) =>
        Parse<SourceStatus>(await Send(HttpMethod.Get, "v1/status", null, accessToken, ct));

    public Task Scope(Scope scope, string accessToken, CancellationToken ct = default) =>
        Send(HttpMethod.Post, "v1/scope", Wire.Serialize(scope), accessToken, ct);

    public async Task<Rotated> Rotate(Rotation rotation, string accessToken, CancellationToken ct) =>
        Parse<Rotated>(await Send(HttpMethod.Post, "v1/rotate", Wire.Serialize(rotation), accessToken, ct));

    public Task Disconnect(Owned owned, string accessToken, CancellationToken ct = default) =>
        Send(HttpMethod.Post, "v1/disconnect", Wire.Serialize(owned), accessToken, ct);

    public async Task<Ack> Upload(string batchJson, string accessToken, CancellationToken ct) =>
        Parse<Ack>(await Send(HttpMethod.Post, "v1/batches", batchJson, accessToken, ct));

    public Task Heartbeat(Heartbeat heartbeat, string accessToken, CancellationToken ct) =>
        Send(HttpMethod.Post, "v1/heartbeat", Wire.Serialize(heartbeat), accessToken, ct);

    private async Task<string> Send(HttpMethod method, string path, string? json, string? accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request, ct);
        // The body is read before the status check, so the server's error code can be taken from
        // it.
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            string code;
            try { code = Parse<Error>(text).Code; }
            catch (AgentFault fault) { code = fault.Code; }
            // An error body that is not valid JSON becomes code "invalid_response". Retry-After is
            // taken as a delta, or else as its date minus now, and is null when absent.
            throw new ApiFault(code, (int)response.StatusCode,
                response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow);
        }
        return text;
    }

    private static T Parse<T>(string text)
    {
        try { return Wire.Parse<T>(text); }
        catch (JsonException) { throw new AgentFault("invalid_response"); }
    }

    private sealed record Error(string Code);

    public void Dispose() => http.Dispose();
}
