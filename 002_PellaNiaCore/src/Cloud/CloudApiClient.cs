/*
 * Wraps an injected HttpClient for JSON calls to a cloud service rooted at BaseUrl. It fetches
 * capabilities, submits approval requests, polls for decisions and remote commands, and posts
 * results, notifications and command acknowledgements. Each public method first checks Ready, then
 * builds its message through JsonRequest so the credential headers go out with every call. Each
 * method trims a trailing slash from BaseUrl before appending its path. HTTP request failures and
 * cancellations are caught and turned into null, false or a failed response object, so callers
 * should read those as "no usable answer".
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PellaNia.Core.Cloud;

public sealed class CloudApiClient(HttpClient http)
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and they are shared
    /// by request bodies and response parsing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = http;
    public string BaseUrl { get; set; }
    public string FamilyKey { get; set; }
    public string DeviceToken { get; set; }
    /// <summary>
    /// A base URL plus at least one of the two credentials is required; without them no request is
    /// sent and each method returns its empty result.
    /// </summary>
    private bool Ready => !string.IsNullOrWhiteSpace(BaseUrl) && (!string.IsNullOrWhiteSpace(FamilyKey) || !string.IsNullOrWhiteSpace(DeviceToken));
    /// <summary>
    /// Each credential header is added only when non-blank, so a client holding only a device token
    /// sends just X-Device-Token. A null body leaves the message without content, as the GET calls
    /// need.
    /// </summary>
    private HttpRequestMessage JsonRequest(HttpMethod method, string url, object? body)
    {
        var request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(FamilyKey)) request.Headers.TryAddWithoutValidation("X-Family-Key", FamilyKey);
        if (!string.IsNullOrWhiteSpace(DeviceToken)) request.Headers.TryAddWithoutValidation("X-Device-Token", DeviceToken);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        return request;
    }
    public async Task<CloudCapabilities?> CapabilitiesAsync()
    {
        if (!Ready) return null;
        try
        {
            using var request = JsonRequest(HttpMethod.Get, BaseUrl.TrimEnd('/') + "/api/capabilities", null);
            using var response = await _http.SendAsync(request);
            // A non-success status returns null instead of throwing, and a malformed body is
            // absorbed by the JsonException filter below.
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<CloudCapabilities>(Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }
    public async Task<CloudSubmitResponse?> SubmitRequestAsync(CloudSubmitRequest request)
    {
        if (!Ready) return null;
        try
        {
            using var httpRequest = JsonRequest(HttpMethod.Post, BaseUrl.TrimEnd('/') + "/api/requests", request);
            using var response = await _http.SendAsync(httpRequest);
            // A non-2xx status throws HttpRequestException, which the catch turns into Ok = false
            // carrying the exception message. A JsonException from a bad body is not caught here.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<CloudSubmitResponse>(Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return new CloudSubmitResponse { Ok = false, Message = ex.Message }; }
    }
    public async Task<List<CloudDecision>?> GetDecisionsAsync(string machineId)
    {
        if (!Ready) return null;
        try
        {
            // The machine id is escaped so characters such as '&' or spaces cannot break the query
            // string.
            using var request = JsonRequest(HttpMethod.Get, BaseUrl.TrimEnd('/') + "/api/requests?machineId=" + Uri.EscapeDataString(machineId), null);
            using var response = await _http.SendAsync(request);
            // Unlike CapabilitiesAsync, a non-success status reaches the catch through the thrown
            // exception and also yields null.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<List<CloudDecision>>(Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }
    public async Task<bool> ReportResultAsync(CloudExecutionResult result)
    {
        if (!Ready) return false;
        try
        {
            using var request = JsonRequest(HttpMethod.Post, BaseUrl.TrimEnd('/') + "/api/results", result);
            using var response = await _http.SendAsync(request);
            // Only the status is checked; the response body is never read.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    public async Task<bool> ReportAsync(CloudReport report)
    {
        if (!Ready) return false;
        try
        {
            using var request = JsonRequest(HttpMethod.Post, BaseUrl.TrimEnd('/') + "/api/notifications", report);
            using var response = await _http.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    public async Task<List<CloudRemoteCommand>?> GetRemoteCommandsAsync(string machineId)
    {
        if (!Ready) return null;
        try
        {
            // Every poll sends the app version.
            using var request = JsonRequest(HttpMethod.Get, $"{BaseUrl.TrimEnd('/')}/api/commands?machineId={Uri.EscapeDataString(machineId)}&appVersion={Protocol.Brand.Version}", null);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<List<CloudRemoteCommand>>(Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    public async Task<bool> AckRemoteCommandAsync(string commandId, string machineId, bool ok, string message)
    {
        if (!Ready) return false;
        try
        {
            // The anonymous body serializes with camelCase names as machineId, ok and message, and
            // the command id is escaped into the path segment.
            using var request = JsonRequest(HttpMethod.Post, BaseUrl.TrimEnd('/') + "/api/commands/" + Uri.EscapeDataString(commandId) + "/ack", new { machineId, ok, message });
            using var response = await _http.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }
}
