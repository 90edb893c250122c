/*
 * Wraps the local service's /local endpoints in async calls that return the raw response body as a
 * string. Each public method checks and normalizes its arguments, builds a path or JSON body, and
 * passes it to one of two private helpers that send the request through one shared HttpClient. Any
 * non-success status becomes a LocalApiException, whose message carries a short error summary
 * taken from the body's JSON or, failing that, from its text.
 */
using System.Text;
using System.Text.Json;

namespace SelnoTor.Client.Core;

/// <summary>
/// Holds the failed request's path (including any query string), the numeric HTTP status and the
/// unchanged response body, so callers can inspect the server's reply beyond the summarized
/// message.
/// </summary>
public sealed class LocalApiException : Exception
{
    public string Path { get; }
    public int StatusCode { get; }
    public string ResponseBody { get; }

    public LocalApiException(string path, int statusCode, string responseBody)
        : base(BuildMessage(path, statusCode, responseBody))
    {
        Path = path;
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    /// <summary>
    /// There are two message shapes. With a usable summary, HTTP 404 for /local/networks with body
    /// {error: not found} gives a message ending in ": not found". A blank or whitespace summary
    /// drops the colon and ends the message with a period.
    /// </summary>
    private static string BuildMessage(string path, int statusCode, string responseBody)
    {
        var summary = ExtractErrorSummary(responseBody);
        if (!string.IsNullOrWhiteSpace(summary))
        {
            return $"Local API request failed with HTTP {statusCode} for {path}: {summary}";
        }

        return $"Local API request failed with HTTP {statusCode} for {path}.";
    }

    /// <summary>
    /// Tries these in order: a string error; an error object with code and/or message; a string or
    /// object detail; then the raw body. A string error is returned as is even when blank, while
    /// the error object only wins if it yields a non-blank value.
    /// </summary>
    private static string ExtractErrorSummary(string responseBody)
    {
        // Null, empty or whitespace bodies yield an empty summary, so the message uses the plain
        // form.
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return "";
        }

        try
        {
            // A non-object root such as a JSON array makes TryGetProperty throw, and a non-string
            // code or message makes GetString throw. The catch below turns both cases, along with
            // invalid JSON, into the raw-text fallback.
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;

            if (root.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String)
                {
                    return error.GetString() ?? "";
                }

                if (error.ValueKind == JsonValueKind.Object)
                {
                    var code = error.TryGetProperty("code", out var codeElement)
                        ? codeElement.GetString()
                        : null;

                    var message = error.TryGetProperty("message", out var messageElement)
                        ? messageElement.GetString()
                        : null;

                    // Example: an error object with code E1 and message bad gives "E1: bad". With
                    // only a message it gives "bad", and with only a code it gives "E1". If both
                    // are blank, the search moves on to detail.
                    if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(message))
                    {
                        return $"{code}: {message}";
                    }

                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        return message;
                    }

                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        return code;
                    }
                }
            }

            if (root.TryGetProperty("detail", out var detail))
            {
                if (detail.ValueKind == JsonValueKind.String)
                {
                    return detail.GetString() ?? "";
                }

                if (detail.ValueKind == JsonValueKind.Object)
                {
                    // For an object detail, ToString returns its raw JSON text rather than any
                    // chosen field.
                    return detail.ToString();
                }
            }
        }
        catch
        {
            // Fall through to raw text if JSON parsing fails.
        }

        // The raw fallback is capped at 300 characters plus an ellipsis, so a 1000-character HTML
        // error page becomes its first 300 characters followed by "...".
        if (responseBody.Length > 300)
        {
            return responseBody[..300] + "...";
        }

        return responseBody;
    }
}

/// <summary>
/// Keeps no state apart from the HttpClient; each call sends exactly one request, with no retry.
/// </summary>
public sealed class LocalApiClient
{
    /// <summary>
    /// Loopback address, so the default client reaches a service on the same machine.
    /// </summary>
    public const string DefaultBaseUrl = "http://127.0.0.1:43990";

    private readonly HttpClient _http;

    /// <summary>
    /// A supplied HttpClient is used as is and needs a BaseAddress, because every request path here
    /// is relative and HttpClient rejects relative requests without one. The default client sets a
    /// 30-second timeout.
    /// </summary>
    public LocalApiClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient
        {
            BaseAddress = new Uri(DefaultBaseUrl),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public Task<string> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        return GetStringAsync("/local/status", cancellationToken);
    }

    public Task<string> GetDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        return GetStringAsync("/local/diagnostics", cancellationToken);
    }

    public Task<string> GetLogsAsync(CancellationToken cancellationToken = default)
    {
        return GetStringAsync("/local/logs", cancellationToken);
    }

    /// <summary>
    /// All three update calls POST an empty JSON object; the endpoint path alone selects the
    /// action.
    /// </summary>
    public Task<string> CheckUpdateAsync(CancellationToken cancellationToken = default)
    {
        return PostStringAsync("/local/update-check", "{}", cancellationToken);
    }

    public Task<string> DownloadUpdateAsync(CancellationToken cancellationToken = default)
    {
        return PostStringAsync("/local/update-download", "{}", cancellationToken);
    }

    public Task<string> ApplyUpdateAsync(CancellationToken cancellationToken = default)
    {
        return PostStringAsync("/local/update-apply", "{}", cancellationToken);
    }

    /// <summary>
    /// Serializes to {"enabled":true} or {"enabled":false}, with the key name taken from the
    /// parameter name.
    /// </summary>
    public Task<string> SetVpnStateAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(new
        {
            enabled,
        });

        return PostStringAsync("/local/vpn-state", json, cancellationToken);
    }

    public Task<string> GetNetworksAsync(CancellationToken cancellationToken = default)
    {
        return GetStringAsync("/local/networks", cancellationToken);
    }

    public Task<string> GetNetworkContractAsync(CancellationToken cancellationToken = default)
    {
        return GetStringAsync("/local/networks/contract", cancellationToken);
    }

    public Task<string> GetNetworkDetailAsync(
        string networkSlug,
        CancellationToken cancellationToken = default)
    {
        // The slug is trimmed and URL-escaped into the query, so " my net " becomes
        // network_slug=my%20net. Blank input throws before any request is made.
        if (string.IsNullOrWhiteSpace(networkSlug))
        {
            throw new ArgumentException("Network slug is required.", nameof(networkSlug));
        }

        return GetStringAsync(
            $"/local/networks/detail?network_slug={Uri.EscapeDataString(networkSlug.Trim())}",
            cancellationToken);
    }

    public Task<string> GetNetworkInviteHistoryAsync(
        string networkSlug,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(networkSlug))
        {
            throw new ArgumentException("Network slug is required.", nameof(networkSlug));
        }

        return GetStringAsync(
            $"/local/networks/invites/history?network_slug={Uri.EscapeDataString(networkSlug.Trim())}",
            cancellationToken);
    }

    public Task<string> GetNetworkMembersAsync(
        string networkSlug,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(networkSlug))
        {
            throw new ArgumentException("Network slug is required.", nameof(networkSlug));
        }

        return GetStringAsync(
            $"/local/networks/members?network_slug={Uri.EscapeDataString(networkSlug.Trim())}",
            cancellationToken);
    }

    /// <summary>
    /// Neither argument is checked or trimmed: name and slug go into the JSON exactly as passed,
    /// and a null becomes a JSON null.
    /// </summary>
    public Task<string> CreateNetworkAsync(
        string name,
        string slug,
        CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(new
        {
            name,
            slug,
        });

        return PostStringAsync("/local/networks/create", json, cancellationToken);
    }

    public Task<string> JoinNetworkAsync(
        string networkSlug,
        string networkInviteToken,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(networkSlug))
        {
            throw new ArgumentException("Network slug is required.", nameof(networkSlug));
        }

        if (string.IsNullOrWhiteSpace(networkInviteToken))
        {
            throw new ArgumentException("Network invite token is required.", nameof(networkInviteToken));
        }

        // The anonymous member names become the snake_case JSON keys network_slug and
        // network_invite_token. Both values are sent without trimming.
        var json = JsonSerializer.Serialize(new
        {
            network_slug = networkSlug,
            network_invite_token = networkInviteToken,
        });

        return PostStringAsync("/local/networks/join", json, cancellationToken);
    }

    private async Task<string> GetStringAsync(string path, CancellationToken cancellationToken)
    {
        // The body is read before the status check so that a failure can carry the server's reply.
        // The using disposes the response once the string has been read.
        using var response = await _http.GetAsync(path, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new LocalApiException(path, (int)response.StatusCode, body);
        }

        return body;
    }

    private async Task<string> PostStringAsync(
        string path,
        string json,
        CancellationToken cancellationToken)
    {
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(path, content, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new LocalApiException(path, (int)response.StatusCode, body);
        }

        return body;
    }

    public Task<string> CreateInviteAsync(
        string networkSlug,
        int ttlMinutes,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(networkSlug))
        {
            throw new ArgumentException("Network slug is required.", nameof(networkSlug));
        }

        // ttlMinutes is passed through without any range check, so zero or negative values reach
        // the service unchanged.
        var json = JsonSerializer.Serialize(new
        {
            network_slug = networkSlug,
            ttl_minutes = ttlMinutes,
        });

        return PostStringAsync("/local/networks/invites", json, cancellationToken);
    }

    public Task<string> RevokeInviteAsync(
        string networkSlug,
        string inviteId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(networkSlug))
        {
            throw new ArgumentException("Network slug is required.", nameof(networkSlug));
        }

        if (string.IsNullOrWhiteSpace(inviteId))
        {
            throw new ArgumentException("Invite id is required.", nameof(inviteId));
        }

        // Unlike join and invite creation, both identifiers here are trimmed before serialization.
        var json = JsonSerializer.Serialize(new
        {
            network_slug = networkSlug.Trim(),
            invite_id = inviteId.Trim(),
        });

        return PostStringAsync("/local/networks/invites/revoke", json, cancellationToken);
    }

    public Task<string> RevokeInvitesAsync(
        string networkSlug,
        IEnumerable<string> inviteIds,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(networkSlug))
        {
            throw new ArgumentException("Network slug is required.", nameof(networkSlug));
        }

        if (inviteIds is null)
        {
            throw new ArgumentNullException(nameof(inviteIds));
        }

        // Drops null or blank ids, trims the rest and removes exact, case-sensitive duplicates
        // while keeping first-seen order: [" a", "a", "", "B"] becomes ["a", "B"].
        var normalizedInviteIds = inviteIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct()
            .ToArray();

        // Input made up only of blank ids ends up empty here and is rejected rather than sent as
        // an empty batch.
        if (normalizedInviteIds.Length == 0)
        {
            throw new ArgumentException(
                "At least one invite id is required.",
                nameof(inviteIds));
        }

        var json = JsonSerializer.Serialize(new
        {
            network_slug = networkSlug.Trim(),
            invite_ids = normalizedInviteIds,
        });

        return PostStringAsync("/local/networks/invites/revoke-batch", json, cancellationToken);
    }
}
