/*
 * Tests LocalApiClient, mostly with a default-constructed client, after the constructor calls
 * LocalService.Start; xUnit runs that constructor again for each test. The tests assert on the
 * JSON text the client returns and rely on the service's starting data: at least three networks,
 * makerspace with this user as a member, holm-family with three members, a join token for office,
 * and an offered version of 1.5.0. Two groups use RecordingHandler instead. One proves that
 * argument checks fail before any request is sent; the other pins how LocalApiException builds its
 * message from an error body.
 */
using System.Net;
using System.Text.Json;
using SelnoTor.Client.Core;

namespace SelnoTor.Tests;

public class LocalApiClientTests
{
    private readonly LocalApiClient _api = new();

    public LocalApiClientTests() => LocalService.Start();

    private static JsonElement Json(string reply) => JsonDocument.Parse(reply).RootElement;

    [Fact]
    public async Task StatusDiagnosticsAndLogs()
    {
        // A version starting with "1." holds both before and after the update test moves it to
        // 1.5.0, so this check does not depend on test order.
        Assert.StartsWith("1.", Json(await _api.GetStatusAsync()).GetProperty("version").GetString());
        var diagnostics = Json(await _api.GetDiagnosticsAsync());
        Assert.True(diagnostics.GetProperty("networks_known").GetInt32() >= 3);
        Assert.True(diagnostics.GetProperty("requests_served").GetInt32() >= 1);
        var entries = Json(await _api.GetLogsAsync()).GetProperty("entries").EnumerateArray().Select(e => e.GetString()!).ToList();
        // The last index of each entry is compared, so the latest status request must be logged
        // before the latest diagnostics request made just after it. Each entry must end with the
        // method, the path and the status code.
        Assert.True(entries.FindLastIndex(e => e.EndsWith("GET /local/status 200"))
                    < entries.FindLastIndex(e => e.EndsWith("GET /local/diagnostics 200")));
    }

    [Fact]
    public async Task UpdateCheckDownloadAndApply()
    {
        Assert.True(Json(await _api.CheckUpdateAsync()).GetProperty("update_available").GetBoolean());
        // Apply before any download must fail with 409, and the exception carries both the status
        // code and the request path.
        var early = await Assert.ThrowsAsync<LocalApiException>(() => _api.ApplyUpdateAsync());
        Assert.Equal((409, "/local/update-apply"), (early.StatusCode, early.Path));

        // The download reports the offered 1.5.0. Applying it makes status show that version, and
        // the next check finds no update.
        Assert.Equal("1.5.0", Json(await _api.DownloadUpdateAsync()).GetProperty("downloaded_version").GetString());
        await _api.ApplyUpdateAsync();

        Assert.Equal("1.5.0", Json(await _api.GetStatusAsync()).GetProperty("version").GetString());
        Assert.False(Json(await _api.CheckUpdateAsync()).GetProperty("update_available").GetBoolean());
    }

    [Fact]
    public async Task VpnOnAndOff()
    {
        await _api.SetVpnStateAsync(true);
        Assert.Equal("connected", Json(await _api.GetStatusAsync()).GetProperty("vpn_state").GetString());
        await _api.SetVpnStateAsync(false);
        Assert.Equal("disconnected", Json(await _api.GetStatusAsync()).GetProperty("vpn_state").GetString());
    }

    [Fact]
    public async Task NetworksAndContract()
    {
        var networks = Json(await _api.GetNetworksAsync()).GetProperty("networks").EnumerateArray().ToList();
        Assert.Contains(networks, n => n.GetProperty("slug").GetString() == "makerspace" && n.GetProperty("role").GetString() == "member");
        var paths = Json(await _api.GetNetworkContractAsync()).GetProperty("paths").EnumerateArray().Select(p => p.GetString()).ToList();
        Assert.Contains("/local/networks/invites/revoke-batch", paths);
    }

    [Fact]
    public async Task DetailMembersAndHistory_TrimTheSlug()
    {
        // The padded slug still finds holm-family, so surrounding spaces are trimmed before the
        // lookup matches.
        var detail = Json(await _api.GetNetworkDetailAsync(" holm-family ")).GetProperty("network");
        Assert.Equal(3, detail.GetProperty("member_count").GetInt32());
        Assert.Equal(3, Json(await _api.GetNetworkMembersAsync("holm-family")).GetProperty("members").GetArrayLength());
        var history = await _api.GetNetworkInviteHistoryAsync("holm-family");
        // The search is on raw text, so it expects compact JSON with no space after the colon.
        Assert.Contains("\"invite_id\":\"inv-a4\"", history);
        Assert.DoesNotContain("hf-e6c4d2b81093", history);
    }

    [Fact]
    public async Task CreateNetworkAndJoinWithAnInviteToken()
    {
        var created = Json(await _api.CreateNetworkAsync("Garage", "garage")).GetProperty("network");
        Assert.Equal("owner", created.GetProperty("role").GetString());
        // Creating the same slug twice is refused with 409.
        var taken = await Assert.ThrowsAsync<LocalApiException>(() => _api.CreateNetworkAsync("Garage", "garage"));
        Assert.Equal(409, taken.StatusCode);

        // An invite token grants its role, here member, and the joined network then shows up in
        // the network list.
        var joined = Json(await _api.JoinNetworkAsync("office", "office-join-4d7e2a")).GetProperty("network");
        Assert.Equal("member", joined.GetProperty("role").GetString());
        Assert.Contains("\"slug\":\"office\"", await _api.GetNetworksAsync());
    }

    [Fact]
    public async Task InviteCreateRevokeAndBatchRevoke()
    {
        // A fresh slug such as "inv-" plus eight hex digits avoids a slug conflict when the same
        // service state is used again.
        var slug = "inv-" + Guid.NewGuid().ToString("N")[..8];
        await _api.CreateNetworkAsync("Invites", slug);
        var ids = new List<string>();
        for (var i = 0; i < 3; i++)
        {
            // Each invite lasts 60 minutes, so all three are still active when they are revoked.
            ids.Add(Json(await _api.CreateInviteAsync(slug, 60)).GetProperty("invite_id").GetString()!);
        }

        // The slug and the invite id are both padded with spaces, yet the revoke still matches
        // ids[0].
        Assert.Equal("revoked", Json(await _api.RevokeInviteAsync($" {slug} ", $" {ids[0]} ")).GetProperty("state").GetString());

        var batch = Json(await _api.RevokeInvitesAsync(slug, [$" {ids[1]}", ids[1], "", "  ", $"{ids[2]} "]));
        // The five entries count as two distinct ids: the spaces are trimmed, the blanks and the
        // repeat of ids[1] are dropped, and so nothing is reported as skipped.
        Assert.Equal((2, 0), (batch.GetProperty("revoked_count").GetInt32(), batch.GetProperty("skipped_count").GetInt32()));
    }

    [Fact]
    public async Task ArgumentChecks_ThrowBeforeAnyRequest()
    {
        // The handler records every request it receives, so the empty list at the end proves that
        // each argument check failed before anything was sent.
        var handler = new RecordingHandler();
        var api = new LocalApiClient(handler.Client());

        await Assert.ThrowsAsync<ArgumentException>(() => api.GetNetworkDetailAsync(" "));
        await Assert.ThrowsAsync<ArgumentException>(() => api.GetNetworkMembersAsync(""));
        await Assert.ThrowsAsync<ArgumentException>(() => api.GetNetworkInviteHistoryAsync(" "));
        await Assert.ThrowsAsync<ArgumentException>(() => api.JoinNetworkAsync(" ", "token"));
        await Assert.ThrowsAsync<ArgumentException>(() => api.JoinNetworkAsync("office", " "));
        await Assert.ThrowsAsync<ArgumentException>(() => api.CreateInviteAsync("", 15));
        await Assert.ThrowsAsync<ArgumentException>(() => api.RevokeInviteAsync("office", " "));
        // A null list throws ArgumentNullException, while a list holding only blank ids throws
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => api.RevokeInvitesAsync("office", null!));
        await Assert.ThrowsAsync<ArgumentException>(() => api.RevokeInvitesAsync("office", ["", " "]));
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// Each row pairs an error body with the message's expected ending. A plain error string is
    /// used as it is; an error object gives "code: message", or whichever of the two is present. An
    /// empty error object falls back to "detail", an object-valued detail is written as raw JSON, a
    /// body that is not JSON is shown raw, and an empty body ends the message with ".".
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"boom\"}", ": boom")]
    [InlineData("{\"error\":{\"code\":\"c1\",\"message\":\"went wrong\"}}", ": c1: went wrong")]
    [InlineData("{\"error\":{\"message\":\"only message\"}}", ": only message")]
    [InlineData("{\"error\":{\"code\":\"only_code\"}}", ": only_code")]
    [InlineData("{\"error\":{},\"detail\":\"from detail\"}", ": from detail")]
    [InlineData("{\"detail\":{\"field\":\"slug\"}}", ": {\"field\":\"slug\"}")]
    [InlineData("<html>Bad gateway</html>", ": <html>Bad gateway</html>")]
    [InlineData("", ".")]
    public async Task ErrorMessage_IsDrawnFromTheBody(string body, string expectedEnd)
    {
        var api = new LocalApiClient(new RecordingHandler(HttpStatusCode.BadGateway, body).Client());

        var error = await Assert.ThrowsAsync<LocalApiException>(() => api.GetStatusAsync());

        // The fixed prefix carries the HTTP status and the request path, and ResponseBody keeps
        // the body exactly as received.
        Assert.Equal("Local API request failed with HTTP 502 for /local/status" + expectedEnd, error.Message);
        Assert.Equal(body, error.ResponseBody);
    }

    [Fact]
    public async Task ErrorMessage_CutsALongRawBodyTo300Characters()
    {
        var api = new LocalApiClient(new RecordingHandler(HttpStatusCode.InternalServerError, new string('x', 500)).Client());

        var error = await Assert.ThrowsAsync<LocalApiException>(() => api.SetVpnStateAsync(true));

        // A 500-character raw body is cut to its first 300 characters, followed by "...".
        Assert.EndsWith(": " + new string('x', 300) + "...", error.Message);
    }
}
