// A stand-in for the VPN's local background service (http://127.0.0.1:43990) and for the
// controller's route capability endpoint, so that the client and its library run here. It keeps
// an in-memory state, loaded at start from state.json beside it, and computes every reply from it.
using System.Security.Cryptography;
using System.Text.Json;

namespace SelnoTor.Stubs.LocalService;

public sealed class Member
{
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "member";
    public string Status { get; set; } = "active";
    public DateTimeOffset JoinedAt { get; set; }
    public DateTimeOffset? LastSeen { get; set; }
}

public sealed class Invite
{
    public string InviteId { get; set; } = "";
    public string Token { get; set; } = "";
    public string RoleGranted { get; set; } = "member";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? UsedAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public int UsedCount { get; set; }
    public int MaxUses { get; set; } = 1;

    public string State =>
        RevokedAt is not null ? "revoked"
        : ExpiresAt <= DateTimeOffset.UtcNow ? "expired"
        : UsedCount >= MaxUses ? "used"
        : "active";
}

public sealed class Network
{
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Type { get; set; } = "private";
    public string Status { get; set; } = "active";
    public DateTimeOffset CreatedAt { get; set; }
    public List<Member> Members { get; set; } = [];
    public List<Invite> Invites { get; set; } = [];
}

public sealed class ServiceState
{
    public string DisplayName { get; set; } = "";
    public string Version { get; set; } = "";
    public string OfferedVersion { get; set; } = "";
    public string NodeId { get; set; } = "";
    public string NodeToken { get; set; } = "";
    public List<Network> Networks { get; set; } = [];

    public bool VpnEnabled { get; set; }
    public string? DownloadedVersion { get; set; }
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public List<string> Log { get; } = [];
    public Dictionary<string, JsonElement> RouteReports { get; } = [];

    public Member? Me(Network network) => network.Members.FirstOrDefault(m => m.DisplayName == DisplayName);

    public Network? MyNetwork(string? slug) =>
        Networks.FirstOrDefault(n => n.Slug == slug?.Trim() && Me(n) is not null);
}

public static class LocalServiceHost
{
    public const string DefaultUrl = "http://127.0.0.1:43990";

    private static readonly JsonSerializerOptions FileOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the server on DefaultUrl unless --urls names another; --state names another state
    /// file. The state is a singleton service, so a host in the same process can reach it.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        if (builder.Configuration["urls"] is null)
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }

        var statePath = builder.Configuration["state"] ?? Path.Combine(AppContext.BaseDirectory, "state.json");
        var state = JsonSerializer.Deserialize<ServiceState>(File.ReadAllText(statePath), FileOptions)!;
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        // One request at a time, so the handlers share the state without locks of their own.
        var gate = new SemaphoreSlim(1);
        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try
            {
                await next(context);
                state.Log.Add($"{Iso(DateTimeOffset.UtcNow)} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} {context.Response.StatusCode}");
            }
            finally
            {
                gate.Release();
            }
        });

        app.MapGet("/local/status", () => Results.Json(new
        {
            version = state.Version,
            vpn_enabled = state.VpnEnabled,
            vpn_state = state.VpnEnabled ? "connected" : "disconnected",
            downloaded_version = state.DownloadedVersion,
        }));

        app.MapGet("/local/diagnostics", () => Results.Json(new
        {
            uptime_seconds = (long)(DateTimeOffset.UtcNow - state.StartedAt).TotalSeconds,
            requests_served = state.Log.Count,
            networks_known = state.Networks.Count,
            networks_joined = state.Networks.Count(n => state.Me(n) is not null),
            vpn_enabled = state.VpnEnabled,
        }));

        app.MapGet("/local/logs", () => Results.Json(new { entries = state.Log }));

        app.MapPost("/local/update-check", () => Results.Json(new
        {
            current_version = state.Version,
            offered_version = state.OfferedVersion,
            update_available = IsNewer(state.OfferedVersion, state.Version),
        }));

        app.MapPost("/local/update-download", () =>
        {
            if (!IsNewer(state.OfferedVersion, state.Version))
            {
                return Error(409, "no_update", $"Version {state.Version} is the newest.");
            }

            state.DownloadedVersion = state.OfferedVersion;
            return Results.Json(new { downloaded_version = state.DownloadedVersion });
        });

        app.MapPost("/local/update-apply", () =>
        {
            if (state.DownloadedVersion is null)
            {
                return Error(409, "not_downloaded", "No update has been downloaded.");
            }

            var previous = state.Version;
            state.Version = state.DownloadedVersion;
            state.DownloadedVersion = null;
            return Results.Json(new { previous_version = previous, version = state.Version });
        });

        app.MapPost("/local/vpn-state", (JsonElement body) =>
        {
            if (!body.TryGetProperty("enabled", out var enabled) || enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return Error(400, "enabled_required", "enabled must be true or false.");
            }

            state.VpnEnabled = enabled.GetBoolean();
            return Results.Json(new { enabled = state.VpnEnabled });
        });

        app.MapGet("/local/networks", () => Results.Json(new
        {
            networks = state.Networks.Where(n => state.Me(n) is not null).Select(n => Summary(state, n)),
        }));

        app.MapGet("/local/networks/contract", (EndpointDataSource endpoints) => Results.Json(new
        {
            contract_version = "1",
            paths = endpoints.Endpoints.OfType<RouteEndpoint>().Select(e => e.RoutePattern.RawText),
        }));

        app.MapGet("/local/networks/detail", (string? network_slug) =>
        {
            if (state.MyNetwork(network_slug) is not { } network)
            {
                return NotFound(network_slug);
            }

            var me = state.Me(network)!;
            return Results.Json(new
            {
                network = new
                {
                    name = network.Name,
                    slug = network.Slug,
                    type = network.Type,
                    status = network.Status,
                    role = me.Role,
                    membership_status = me.Status,
                    created_at = Iso(network.CreatedAt),
                    joined_at = Iso(me.JoinedAt),
                    member_count = network.Members.Count,
                    active_invite_count = network.Invites.Count(i => i.State == "active"),
                },
            });
        });

        app.MapGet("/local/networks/members", (string? network_slug) =>
            state.MyNetwork(network_slug) is { } network
                ? Results.Json(new
                {
                    members = network.Members.Select(m => new
                    {
                        display_name = m.DisplayName,
                        role = m.Role,
                        status = m.Status,
                        joined_at = Iso(m.JoinedAt),
                        last_seen = Iso(m.LastSeen),
                    }),
                })
                : NotFound(network_slug));

        app.MapGet("/local/networks/invites/history", (string? network_slug) =>
            state.MyNetwork(network_slug) is { } network
                ? Results.Json(new
                {
                    invites = network.Invites.Select(i => new
                    {
                        invite_id = i.InviteId,
                        token_hint = TokenPrefix(i.Token),
                        state = i.State,
                        role_granted = i.RoleGranted,
                        created_at = Iso(i.CreatedAt),
                        expires_at = Iso(i.ExpiresAt),
                        used_at = Iso(i.UsedAt),
                        revoked_at = Iso(i.RevokedAt),
                        used_count = i.UsedCount,
                        max_uses = i.MaxUses,
                    }),
                })
                : NotFound(network_slug));

        app.MapPost("/local/networks/create", (JsonElement body) =>
        {
            var name = Text(body, "name");
            var slug = Text(body, "slug");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(slug))
            {
                return Error(400, "name_and_slug_required", "A network needs a name and a slug.");
            }

            if (state.Networks.Any(n => n.Slug == slug))
            {
                return Error(409, "slug_in_use", $"The slug {slug} is in use.");
            }

            var now = DateTimeOffset.UtcNow;
            var network = new Network { Name = name, Slug = slug, CreatedAt = now };
            network.Members.Add(new Member { DisplayName = state.DisplayName, Role = "owner", JoinedAt = now, LastSeen = now });
            state.Networks.Add(network);
            return Results.Json(new { network = Summary(state, network) });
        });

        app.MapPost("/local/networks/join", (JsonElement body) =>
        {
            var slug = Text(body, "network_slug");
            var token = Text(body, "network_invite_token");
            if (state.Networks.FirstOrDefault(n => n.Slug == slug) is not { } network)
            {
                return NotFound(slug);
            }

            if (network.Invites.FirstOrDefault(i => i.Token == token && i.State == "active") is not { } invite)
            {
                return Error(403, "invite_not_valid", "No active invite has that token.");
            }

            if (state.Me(network) is not null)
            {
                return Error(409, "already_member", $"You are already a member of {slug}.");
            }

            var now = DateTimeOffset.UtcNow;
            network.Members.Add(new Member { DisplayName = state.DisplayName, Role = invite.RoleGranted, JoinedAt = now, LastSeen = now });
            invite.UsedCount++;
            invite.UsedAt = now;
            return Results.Json(new { network = Summary(state, network) });
        });

        app.MapPost("/local/networks/invites", (JsonElement body) =>
        {
            var slug = Text(body, "network_slug");
            if (Manageable(state, slug, out var network) is { } refused)
            {
                return refused;
            }

            var ttl = body.TryGetProperty("ttl_minutes", out var ttlElement) && ttlElement.TryGetInt32(out var minutes) ? minutes : 0;
            if (ttl < 1)
            {
                return Error(400, "ttl_too_short", "ttl_minutes must be at least 1.");
            }

            var now = DateTimeOffset.UtcNow;
            var invite = new Invite
            {
                InviteId = "inv-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)),
                Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                CreatedAt = now,
                ExpiresAt = now.AddMinutes(ttl),
            };
            network!.Invites.Add(invite);
            return Results.Json(new
            {
                invite_id = invite.InviteId,
                token = invite.Token,
                token_prefix = TokenPrefix(invite.Token),
                expires_at = Iso(invite.ExpiresAt),
                state = invite.State,
                role_granted = invite.RoleGranted,
                max_uses = invite.MaxUses,
            });
        });

        app.MapPost("/local/networks/invites/revoke", (JsonElement body) =>
        {
            var inviteId = Text(body, "invite_id");
            if (Manageable(state, Text(body, "network_slug"), out var network) is { } refused)
            {
                return refused;
            }

            if (network!.Invites.FirstOrDefault(i => i.InviteId == inviteId) is not { } invite)
            {
                return Error(404, "invite_not_found", $"No invite {inviteId}.");
            }

            if (invite.State == "active")
            {
                invite.RevokedAt = DateTimeOffset.UtcNow;
            }

            return Results.Json(new { invite_id = invite.InviteId, state = invite.State, revoked_at = Iso(invite.RevokedAt) });
        });

        app.MapPost("/local/networks/invites/revoke-batch", (JsonElement body) =>
        {
            if (Manageable(state, Text(body, "network_slug"), out var network) is { } refused)
            {
                return refused;
            }

            var ids = body.TryGetProperty("invite_ids", out var idsElement) && idsElement.ValueKind == JsonValueKind.Array
                ? idsElement.EnumerateArray().Select(id => id.ToString()).ToList()
                : [];
            var active = network!.Invites.Where(i => ids.Contains(i.InviteId) && i.State == "active").ToList();
            active.ForEach(i => i.RevokedAt = DateTimeOffset.UtcNow);
            return Results.Json(new { revoked_count = active.Count, skipped_count = ids.Count - active.Count });
        });

        app.MapPost("/v1/node/route-capability-report", (HttpRequest request, JsonElement body) =>
        {
            if (request.Headers.Authorization.ToString() != $"Bearer {state.NodeToken}" || Text(body, "node_id") != state.NodeId)
            {
                return Error(401, "unauthorized", "The bearer token does not match this node.");
            }

            foreach (var flag in new[] { "route_apply_enabled", "default_route_supported", "dataplane_activation_allowed" })
            {
                if (body.TryGetProperty(flag, out var value) && value.ValueKind == JsonValueKind.True)
                {
                    return Error(400, "unsafe_capability", $"{flag} must be false.");
                }
            }

            state.RouteReports[state.NodeId] = body.Clone();
            return Results.Json(new { node_id = state.NodeId, accepted = true, reports_kept = state.RouteReports.Count });
        });

        return app;
    }

    private static object Summary(ServiceState state, Network network) => new
    {
        name = network.Name,
        slug = network.Slug,
        role = state.Me(network)?.Role ?? "",
        type = network.Type,
        status = network.Status,
    };

    /// <summary>
    /// Null when this user may manage the network's invites; else the error reply.
    /// </summary>
    private static IResult? Manageable(ServiceState state, string slug, out Network? network)
    {
        network = state.MyNetwork(slug);
        if (network is null)
        {
            return NotFound(slug);
        }

        return state.Me(network)!.Role is "owner" or "admin"
            ? null
            : Error(403, "forbidden", "Only an owner or admin can manage invites.");
    }

    private static IResult NotFound(string? slug) => Error(404, "network_not_found", $"No network {slug} for this user.");

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    private static string Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : "";

    private static string TokenPrefix(string token) => token[..Math.Min(6, token.Length)];

    private static string? Iso(DateTimeOffset? time) => time?.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

    private static bool IsNewer(string offered, string current) =>
        Version.TryParse(offered, out var o) && Version.TryParse(current, out var c) && o > c;
}
