/*
 * Wraps the repository's HTTP endpoints in typed calls: sync, font download, font upload and event
 * batches. Every call goes through SendAsync, which sets the bearer header from Token and turns
 * any non-success status into an HttpRequestException. PostAsync adds a snake_case JSON body and
 * reads a JSON answer. One HttpClient with a two-minute timeout lives as long as the object.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace CalvaZa;

/// <summary>
/// The font repository's HTTP API. Every call carries the bearer token; with a pinned
/// certificate, the server's certificate must hash (SHA-256) to the pin.
/// </summary>
internal sealed class ApiClient : IDisposable
{
    private sealed record UploadAnswer(string Id, string Status);
    private sealed record EventsAnswer(int Accepted, List<string> Rejected);

    private readonly HttpClient _http;

    public ApiClient(string serverUrl, string? pinnedCertSha256)
    {
        var handler = new HttpClientHandler();
        if (!string.IsNullOrWhiteSpace(pinnedCertSha256))
        {
            // Colons are stripped, so a pin written as pairs like AB:CD matches the hex from
            // Convert.ToHexString; case is ignored in the comparison.
            var pin = pinnedCertSha256!.Replace(":", "").Trim();
            // With a pin set, only the SHA-256 of the presented certificate decides acceptance;
            // the chain and policy-error arguments are not consulted.
            handler.ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                cert is not null && string.Equals(Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())), pin, StringComparison.OrdinalIgnoreCase);
        }
        _http = new HttpClient(handler) { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(2) };
    }

    public string? Token { get; set; }

    public Task<Manifest> SyncAsync(long? revision, IEnumerable<string> installed, ActivityReport? activity, object powerpoint, CancellationToken stop) =>
        PostAsync<Manifest>("api/sync", new { revision, installed, activity, powerpoint }, stop);

    public async Task DownloadFontAsync(string id, string targetFile, CancellationToken stop)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, $"api/fonts/{Uri.EscapeDataString(id)}/file"), stop);
        // Created only after SendAsync succeeded, so a failed status leaves no target file.
        using var file = File.Create(targetFile);
        await response.Content.CopyToAsync(file);
    }

    /// <summary>Sends a font file to the repository; returns the server's status ("added" or "exists").</summary>
    public async Task<string> UploadFontAsync(ManifestFont font, string file, CancellationToken stop) =>
        (await PostAsync<UploadAnswer>("api/fonts", new
        {
            font.Family, font.Style, font.FullName, font.WindowsName, font.FileName, font.Format, font.Sha256,
            data = Convert.ToBase64String(File.ReadAllBytes(file))
        }, stop)).Status;

    /// <summary>Sends a batch of events; returns the ids of the events the server rejected.</summary>
    public async Task<List<string>> SendEventsAsync(IReadOnlyList<ActivityEvent> events, CancellationToken stop) =>
        (await PostAsync<EventsAnswer>("api/activity/events", new { events }, stop)).Rejected ?? [];

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken stop)
    {
        // body.GetType() serialises the anonymous object's actual properties rather than the
        // declared object type.
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, body.GetType(), options: Json.Options) };
        using var response = await SendAsync(request, stop);
        // A JSON null body is turned into an exception, so callers never get a null T.
        return await response.Content.ReadFromJsonAsync<T>(Json.Options, stop)
            ?? throw new HttpRequestException("Pusta odpowiedź serwera.");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken stop)
    {
        // Token is read per request, so setting it later affects the next call.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        var response = await _http.SendAsync(request, stop);
        if (!response.IsSuccessStatusCode)
        {
            // Disposed here because the caller never receives it; the status code and reason stay
            // readable for the message.
            response.Dispose();
            throw new HttpRequestException($"Serwer odpowiedział {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
        return response;
    }

    public void Dispose() => _http.Dispose();
}
