/*
 * Sends JSON requests to an operations HTTPS service and returns each parsed response as a
 * detached JsonElement. Each Call builds the request URL from the operations base, or from the
 * main API base when none is set, validates both bases, and authenticates with the signed-in
 * account token. When the operations host differs from the API host, Call first gets a short-lived
 * endpoint token by calling "endpoint-token" through a second instance aimed at the API base. It
 * caches that token until it nears expiry or the account token changes. Request bodies are capped
 * at 256 KiB and responses at 12 MiB.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talrerel.Launcher.Core;

public sealed class OperationsApi : IDisposable
{
    private LauncherConfig launcherConfig;
    private AccessService accessService;
    private readonly HttpClient http;
    private readonly HttpMessageHandler handler;
    /// <summary>
    /// These three fields hold the cached endpoint token, the account token it was granted under,
    /// and its expiry in Unix seconds. The initial expiry of 0 forces a fetch on the first
    /// cross-host call.
    /// </summary>
    private string scopedToken;
    private string scopedAccountToken;
    private long scopedExpires;

    /// <summary>
    /// Shared by every request body: camelCase names, case-insensitive reads, fields included, and
    /// ulong values carried as decimal strings.
    /// </summary>
    public static readonly JsonSerializerOptions Json = MakeJson();

    public OperationsApi(LauncherConfig config, AccessService access,
        HttpMessageHandler handler = null)
    {
        launcherConfig = config;
        accessService = access;
        this.handler = handler;
        // Without a supplied handler, the client owns a new handler that does not follow
        // redirects, so a 3xx reply is treated as a non-success status. A supplied handler is left
        // undisposed by the client.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }, handler == null)
        {
            Timeout = TimeSpan.FromSeconds(5),
        };
        scopedToken = "";
        scopedAccountToken = "";
    }

    private static JsonSerializerOptions MakeJson()
    {
        return new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            Converters = { new SteamIdentityConverter() },
        };
    }

    /// <summary>
    /// Reads and writes every ulong as a JSON string, so 42 is written as "42". A bare JSON number
    /// on read throws JsonException.
    /// </summary>
    private sealed class SteamIdentityConverter : JsonConverter<ulong>
    {
        public override ulong Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            if (r.TokenType != JsonTokenType.String)
            {
                throw new JsonException("Steam identity must be a string");
            }
            return ulong.Parse(r.GetString(), CultureInfo.InvariantCulture);
        }

        public override void Write(Utf8JsonWriter w, ulong n, JsonSerializerOptions o)
        {
            w.WriteStringValue(n.ToString(CultureInfo.InvariantCulture));
        }
    }

    public async Task<JsonElement> Call(string path, object body = null,
        CancellationToken ct = default)
    {
        // A blank OperationsBaseUrl falls back to ApiBaseUrl, so the authorities match and the
        // account token is sent directly.
        var effective = string.IsNullOrWhiteSpace(launcherConfig.OperationsBaseUrl)
            ? launcherConfig.ApiBaseUrl : launcherConfig.OperationsBaseUrl;
        // The request URL must be absolute https with no user info or fragment. The operations
        // base must have no query or fragment, and the API base must be https with no user info,
        // query or fragment.
        if (!Uri.TryCreate(effective.TrimEnd('/') + "/v1/operations/" + path, UriKind.Absolute, out var url)
            || url.Scheme != "https" || url.UserInfo != ""
            || url.Fragment != "" || !Uri.TryCreate(effective, UriKind.Absolute, out var operation_base)
            || operation_base.Query != "" || operation_base.Fragment != ""
            || !Uri.TryCreate(launcherConfig.ApiBaseUrl, UriKind.Absolute, out var canonical_base)
            || canonical_base.Scheme != "https" || canonical_base.UserInfo != ""
            || canonical_base.Query != "" || canonical_base.Fragment != "")
        {
            throw new InvalidOperationException("Operations HTTPS endpoint unavailable");
        }
        var account_token = accessService.Current?.AccessToken;
        if (account_token == null)
        {
            throw new InvalidOperationException("Sign in first");
        }
        var credential = account_token;
        // Authorities compare scheme, host and port. A differing operations host only ever
        // receives the endpoint token, never the account token.
        if (url.GetLeftPart(UriPartial.Authority) != canonical_base.GetLeftPart(UriPartial.Authority))
        {
            // Refreshes when the cached token expires within 30 seconds or was granted under
            // another account token. For example, with expires 1000 and now 975, 975+30=1005 >=
            // 1000, so a new grant is fetched.
            if (scopedExpires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30 || scopedAccountToken != credential)
            {
                // Clearing OperationsBaseUrl makes the nested Call target ApiBaseUrl, so it takes
                // the same-host path with the account token instead of recursing again.
                var endpoint_only = launcherConfig with { OperationsBaseUrl = "" };
                using var fallback = new OperationsApi(endpoint_only, accessService, handler);
                var grant = await fallback.Call("endpoint-token",
                    new { endpoint = effective }, ct);
                // The grant must name exactly the operations authority. GetProperty throws if
                // audience, token or expires is missing.
                if (grant.GetProperty("audience").GetString()
                    != url.GetLeftPart(UriPartial.Authority))
                {
                    throw new InvalidOperationException("Wrong registry credential audience");
                }
                scopedToken = grant.GetProperty("token").GetString();
                scopedExpires = grant.GetProperty("expires").GetInt64();
                scopedAccountToken = credential;
            }
            credential = scopedToken;
        }
        // A null body sends GET; any body sends POST with JSON content.
        var method = body == null ? HttpMethod.Get : HttpMethod.Post;
        using var req = new HttpRequestMessage(method, url);
        {
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credential);
            if (body != null)
            {
                var text = JsonSerializer.Serialize(body, Json);
                // The limit is 262144 bytes, measured after UTF-8 encoding rather than in
                // characters.
                if (System.Text.Encoding.UTF8.GetByteCount(text) > 256 * 1024)
                {
                    throw new InvalidDataException("Operations request exceeds bound");
                }
                req.Content = new StringContent(text, System.Text.Encoding.UTF8,
                    "application/json");
            }
        }

        // ResponseHeadersRead lets the body stream in 8 KiB chunks, so the 12 MiB cap is enforced
        // before the whole body is buffered.
        using var r = await http.SendAsync(req,
            HttpCompletionOption.ResponseHeadersRead, ct);
        await using var body_stream = await r.Content.ReadAsStreamAsync(ct);
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await body_stream.ReadAsync(buffer, ct)) != 0)
        {
            // The check runs before each write, so exactly 12582912 bytes is accepted and one more
            // byte throws.
            if (bytes.Length + count > 12 * 1024 * 1024)
            {
                throw new InvalidDataException("Operations response exceeds bound");
            }
            bytes.Write(buffer, 0, count);
        }
        // Error bodies are read under the same cap before this check, so they can supply the
        // message.
        if (!r.IsSuccessStatusCode)
        {
            var message = "Operations request rejected";
            try
            {
                // Uses the service's error.message string when present. A body that is not JSON,
                // or not shaped that way, keeps the generic text.
                using var error = JsonDocument.Parse(bytes.ToArray());
                if (error.RootElement.ValueKind == JsonValueKind.Object
                    && error.RootElement.TryGetProperty("error", out var error_object)
                    && error_object.ValueKind == JsonValueKind.Object
                    && error_object.TryGetProperty("message", out var message_field)
                    && message_field.ValueKind == JsonValueKind.String)
                {
                    message = message_field.GetString();
                }
            }
            catch (JsonException)
            {
            }
            throw new OperationsApiException(r.StatusCode, message);
        }
        // Clone detaches the result from the document disposed on return. An empty success body
        // makes Parse throw JsonException.
        using var document = JsonDocument.Parse(bytes.ToArray());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Disposing the client also disposes the handler only when the constructor created it.
    /// </summary>
    public void Dispose()
    {
        http.Dispose();
    }
}
