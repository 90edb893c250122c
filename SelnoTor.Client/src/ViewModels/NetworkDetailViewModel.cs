/*
 * Backs a network detail view: it starts from a membership row, then fills an overview, a member
 * list and an invite history from JSON returned by a local API client, and lets owner or admin
 * roles create and revoke invites. LoadAsync loads the detail, members and invites in that order,
 * and stops at the first failure, which it reports through ErrorMessage. Each invite action sets
 * IsInviteActionBusy and InviteActionMessage, calls the API, then reloads the invite history. Its
 * finally block raises change notifications, so bound views see the final state even when the
 * action throws to its caller. Member, invite-history and revoke responses are checked for
 * forbidden token markers before they are parsed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelnoTor.Client.Core;

namespace SelnoTor.Client.ViewModels;

public sealed class NetworkDetailViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// One client per view model, used for every request in this class.
    /// </summary>
    private readonly LocalApiClient _localApi = new();

    /// <summary>
    /// Copies the header values from the membership row so the view shows something before
    /// LoadAsync runs. LoadDetailAsync later overwrites them and falls back to these Source values
    /// for missing fields. A null row throws.
    /// </summary>
    public NetworkDetailViewModel(NetworkMembershipViewModel network)
    {
        Source = network ?? throw new ArgumentNullException(nameof(network));
        NetworkSlug = network.Slug;
        NetworkName = network.Name;
        Role = network.Role;
        Status = network.Status;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public NetworkMembershipViewModel Source { get; }
    public string NetworkSlug { get; }
    public string NetworkName { get; private set; } = "";
    public string NetworkType { get; private set; } = "";
    public string Status { get; private set; } = "";
    public string Role { get; private set; } = "";
    public string MembershipStatus { get; private set; } = "";
    public string CreatedAt { get; private set; } = "";
    public string JoinedAt { get; private set; } = "";
    public int MemberCount { get; private set; }
    public int ActiveInviteCount { get; private set; }
    public bool IsInviteActionBusy { get; private set; }
    /// <summary>
    /// Exact, case-sensitive match on Role. Role can change in LoadDetailAsync, so
    /// OnAllOverviewChanged also raises this computed property.
    /// </summary>
    public bool CanManageInvites => Role == "owner" || Role == "admin";
    /// <summary>
    /// Holds the full token only after a successful CreateInviteAsync. Every new create attempt
    /// clears it first.
    /// </summary>
    public string LatestInviteToken { get; private set; } = "";
    public string LatestInviteTokenHint { get; private set; } = "";
    public string InviteActionMessage { get; private set; } = "";
    public ObservableCollection<NetworkMemberRow> Members { get; } = [];
    public ObservableCollection<NetworkInviteRow> Invites { get; } = [];
    public bool IsLoading { get; private set; }
    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// Exceptions from any step, including cancellation, are stored in ErrorMessage and not
    /// rethrown. Steps after the failing one are skipped, and lists already loaded keep their new
    /// contents.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        SetLoading(true);
        // Clears the previous error first, so a successful retry does not keep showing an old
        // message.
        ErrorMessage = null;
        OnPropertyChanged(nameof(ErrorMessage));

        try
        {
            await LoadDetailAsync(cancellationToken);
            await LoadMembersAsync(cancellationToken);
            await LoadInvitesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            OnPropertyChanged(nameof(ErrorMessage));
        }
        finally
        {
            SetLoading(false);
        }
    }

    private async Task LoadDetailAsync(CancellationToken cancellationToken)
    {
        var json = await _localApi.GetNetworkDetailAsync(NetworkSlug, cancellationToken);
        using var document = JsonDocument.Parse(json);
        // A missing "network" object throws. LoadAsync catches it, so members and invites are not
        // loaded on that pass.
        if (!document.RootElement.TryGetProperty("network", out var network))
        {
            throw new InvalidOperationException("Network detail response did not include network.");
        }

        // Missing or null fields fall back to the values from the membership row, so the header
        // never goes blank for those four fields.
        NetworkName = GetString(network, "name", Source.Name);
        NetworkType = GetString(network, "type", "");
        Status = GetString(network, "status", Source.Status);
        Role = GetString(network, "role", Source.Role);
        MembershipStatus = GetString(network, "membership_status", "");
        CreatedAt = FormatLocalDateTime(GetString(network, "created_at", ""));
        JoinedAt = FormatLocalDateTime(GetString(network, "joined_at", ""));
        MemberCount = GetInt(network, "member_count", 0);
        // Provisional value: LoadInvitesAsync, which runs next in LoadAsync, replaces it with a
        // count of rows whose state is "active".
        ActiveInviteCount = GetInt(network, "active_invite_count", 0);
        OnAllOverviewChanged();
    }

    /// <summary>
    /// No catch here, so a failed reload propagates to the caller and the confirmation message is
    /// not set.
    /// </summary>
    public async Task RefreshInvitesAsync(CancellationToken cancellationToken = default)
    {
        await LoadInvitesAsync(cancellationToken);
        InviteActionMessage = "Invite history refreshed.";
        OnPropertyChanged(nameof(InviteActionMessage));
    }

    /// <summary>
    /// Same reload as RefreshInvitesAsync, but it leaves InviteActionMessage untouched.
    /// </summary>
    public async Task RefreshInvitesSilentAsync(CancellationToken cancellationToken = default)
    {
        await LoadInvitesAsync(cancellationToken);
        OnPropertyChanged(nameof(ActiveInviteCount));
    }

    /// <summary>
    /// The role check comes before any state change, so a refused call leaves the view untouched.
    /// ttlMinutes is passed through as given. Errors propagate to the caller.
    /// </summary>
    public async Task CreateInviteAsync(int ttlMinutes = 15, CancellationToken cancellationToken = default)
    {
        if (!CanManageInvites)
        {
            throw new InvalidOperationException("Only owner/admin can create invites for this network.");
        }

        IsInviteActionBusy = true;
        InviteActionMessage = "Creating invite...";
        // Clears any earlier token before the request, so a failed attempt never leaves an old
        // token on screen.
        LatestInviteToken = "";
        LatestInviteTokenHint = "";
        OnPropertyChanged(nameof(IsInviteActionBusy));
        OnPropertyChanged(nameof(InviteActionMessage));
        OnPropertyChanged(nameof(LatestInviteToken));
        OnPropertyChanged(nameof(LatestInviteTokenHint));

        try
        {
            var json = await _localApi.CreateInviteAsync(NetworkSlug, ttlMinutes, cancellationToken);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            LatestInviteToken = GetString(root, "token", "");
            LatestInviteTokenHint = GetString(root, "token_prefix", "");
            var inviteId = GetString(root, "invite_id", "");

            // On this or any other failure, the message stays "Creating invite..." and the
            // exception goes to the caller.
            if (string.IsNullOrWhiteSpace(LatestInviteToken))
            {
                throw new InvalidOperationException("Create invite did not return a one-time token.");
            }

            InviteActionMessage = $"Created invite {inviteId}. Full token is only shown once.";
            // Reloads the history so the new invite shows up. If this reload fails, the token is
            // still set but the exception propagates.
            await LoadInvitesAsync(cancellationToken);
        }
        finally
        {
            IsInviteActionBusy = false;
            OnPropertyChanged(nameof(IsInviteActionBusy));
            OnPropertyChanged(nameof(InviteActionMessage));
            OnPropertyChanged(nameof(LatestInviteToken));
            OnPropertyChanged(nameof(LatestInviteTokenHint));
            OnPropertyChanged(nameof(ActiveInviteCount));
        }
    }

    /// <summary>
    /// Checks run in this order: null row, role, then invite id. The server must answer with state
    /// "revoked", or the call throws.
    /// </summary>
    public async Task RevokeInviteAsync(NetworkInviteRow invite, CancellationToken cancellationToken = default)
    {
        if (invite is null)
        {
            throw new ArgumentNullException(nameof(invite));
        }

        if (!CanManageInvites)
        {
            throw new InvalidOperationException("Only owner/admin can revoke invites for this network.");
        }

        if (string.IsNullOrWhiteSpace(invite.InviteId))
        {
            throw new InvalidOperationException("Invite id is missing.");
        }

        IsInviteActionBusy = true;
        InviteActionMessage = $"Revoking invite {invite.InviteId}...";
        OnPropertyChanged(nameof(IsInviteActionBusy));
        OnPropertyChanged(nameof(InviteActionMessage));

        try
        {
            var json = await _localApi.RevokeInviteAsync(NetworkSlug, invite.InviteId, cancellationToken);
            // Scans the raw text before parsing, so a rejected response never reaches the JSON
            // parser.
            EnsureNoForbiddenTokenMarkers(json, "invite revoke");

            using var document = JsonDocument.Parse(json);
            var state = GetString(document.RootElement, "state", "");
            if (state != "revoked")
            {
                throw new InvalidOperationException($"Unexpected revoke state: {state}");
            }

            InviteActionMessage = $"Invite {invite.InviteId} revoked.";
            await LoadInvitesAsync(cancellationToken);
        }
        finally
        {
            IsInviteActionBusy = false;
            OnPropertyChanged(nameof(IsInviteActionBusy));
            OnPropertyChanged(nameof(InviteActionMessage));
            OnPropertyChanged(nameof(ActiveInviteCount));
        }
    }

    /// <summary>
    /// Rows that are null, not exactly "active", or missing an id are dropped without notice. For
    /// example, selecting three rows where one is "revoked" and one has a blank id sends a single
    /// id. If nothing is left, the call throws before the busy flag is set.
    /// </summary>
    public async Task RevokeInvitesAsync(IEnumerable<NetworkInviteRow> invites, CancellationToken cancellationToken = default)
    {
        if (invites is null)
        {
            throw new ArgumentNullException(nameof(invites));
        }

        if (!CanManageInvites)
        {
            throw new InvalidOperationException("Only owner/admin can revoke invites for this network.");
        }

        var selected = invites
            .Where(i => i is not null && i.State == "active" && !string.IsNullOrWhiteSpace(i.InviteId))
            .ToList();

        if (selected.Count == 0)
        {
            throw new InvalidOperationException("Select at least one active invite.");
        }

        var inviteIds = selected.Select(i => i.InviteId).ToList();

        IsInviteActionBusy = true;
        InviteActionMessage = $"Revoking {selected.Count} invite(s)...";
        OnPropertyChanged(nameof(IsInviteActionBusy));
        OnPropertyChanged(nameof(InviteActionMessage));

        try
        {
            var json = await _localApi.RevokeInvitesAsync(NetworkSlug, inviteIds, cancellationToken);
            EnsureNoForbiddenTokenMarkers(json, "invite batch revoke");

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The server's counts are reported as they are. A missing or non-integer count shows
            // as 0.
            var revoked = GetInt(root, "revoked_count", 0);
            var skipped = GetInt(root, "skipped_count", 0);

            InviteActionMessage = $"Revoked {revoked} invite(s). Skipped {skipped}.";
            await LoadInvitesAsync(cancellationToken);
        }
        finally
        {
            IsInviteActionBusy = false;
            OnPropertyChanged(nameof(IsInviteActionBusy));
            OnPropertyChanged(nameof(InviteActionMessage));
            OnPropertyChanged(nameof(ActiveInviteCount));
        }
    }

    /// <summary>
    /// Members is cleared only after the marker check and the parse succeed, so a rejected or
    /// malformed response leaves the old list in place. A missing or non-array "members" leaves the
    /// list empty.
    /// </summary>
    private async Task LoadMembersAsync(CancellationToken cancellationToken)
    {
        var json = await _localApi.GetNetworkMembersAsync(NetworkSlug, cancellationToken);
        EnsureNoForbiddenTokenMarkers(json, "members");

        using var document = JsonDocument.Parse(json);
        Members.Clear();

        if (!document.RootElement.TryGetProperty("members", out var members) || members.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var item in members.EnumerateArray())
        {
            Members.Add(new NetworkMemberRow(
                GetString(item, "display_name", ""),
                GetString(item, "role", ""),
                GetString(item, "status", ""),
                FormatLocalDateTime(GetString(item, "joined_at", "")),
                FormatLocalDateTime(GetString(item, "last_seen", ""))));
        }
    }

    /// <summary>
    /// Same clear-after-parse pattern as LoadMembersAsync, applied to Invites.
    /// </summary>
    private async Task LoadInvitesAsync(CancellationToken cancellationToken)
    {
        var json = await _localApi.GetNetworkInviteHistoryAsync(NetworkSlug, cancellationToken);
        EnsureNoForbiddenTokenMarkers(json, "invite history");

        using var document = JsonDocument.Parse(json);
        Invites.Clear();

        if (!document.RootElement.TryGetProperty("invites", out var invites) || invites.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var item in invites.EnumerateArray())
        {
            // Keeps the raw timestamps so each one yields both display text and a sort key. The
            // dd-MM-yyyy display text does not sort chronologically.
            var state = GetString(item, "state", "");
            var createdAtRaw = GetString(item, "created_at", "");
            var expiresAtRaw = GetString(item, "expires_at", "");

            Invites.Add(new NetworkInviteRow(
                GetString(item, "invite_id", ""),
                GetString(item, "token_hint", ""),
                state,
                GetString(item, "role_granted", ""),
                FormatLocalDateTime(createdAtRaw),
                DateTimeSortKey(createdAtRaw),
                FormatInviteExpiry(expiresAtRaw, state),
                DateTimeSortKey(expiresAtRaw),
                FormatLocalDateTime(GetString(item, "used_at", "")),
                FormatLocalDateTime(GetString(item, "revoked_at", "")),
                GetInt(item, "used_count", 0),
                GetInt(item, "max_uses", 0)));
        }

        // Case-sensitive count, unlike FormatInviteExpiry. When "invites" is missing or not an
        // array, the early return skips this line and the previous count remains.
        ActiveInviteCount = Invites.Count(i => i.State == "active");
        OnPropertyChanged(nameof(ActiveInviteCount));
    }

    /// <summary>
    /// Plain case-insensitive substring search over the whole raw response, so it matches values as
    /// well as keys. For example, a display name containing "Secret" rejects the entire members
    /// response.
    /// </summary>
    private static void EnsureNoForbiddenTokenMarkers(string json, string context)
    {
        var forbidden = new[] { "token_hash", "invite_token", "invite_code", "raw_token", "secret" };
        foreach (var marker in forbidden)
        {
            if (json.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Forbidden token marker '{marker}' found in {context} response.");
            }
        }
    }

    /// <summary>
    /// Blank input gives "". Text without an offset is treated as UTC, then shown in local time as
    /// "dd-MM-yyyy HH:mm". Text that cannot be parsed is returned unchanged.
    /// </summary>
    private static string FormatLocalDateTime(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var offset))
        {
            return offset.ToLocalTime().ToString("dd-MM-yyyy HH:mm", CultureInfo.CurrentCulture);
        }

        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var local))
        {
            return new DateTimeOffset(local).ToLocalTime().ToString("dd-MM-yyyy HH:mm", CultureInfo.CurrentCulture);
        }

        return raw;
    }

    /// <summary>
    /// UTC ticks let rows sort chronologically whatever the display format. Blank or unparseable
    /// input gives 0, which sorts before any real time.
    /// </summary>
    private static long DateTimeSortKey(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }

        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var offset))
        {
            return offset.UtcTicks;
        }

        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var local))
        {
            return new DateTimeOffset(local).UtcTicks;
        }

        return 0;
    }

    /// <summary>
    /// Only active invites whose expiry is still ahead get relative text. Every other state, or an
    /// expiry already passed, shows the absolute local time. Blank input gives "" and unparseable
    /// input is returned as it is.
    /// </summary>
    private static string FormatInviteExpiry(string raw, string state)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        if (!DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expiry))
        {
            return raw;
        }

        var localAbsolute = expiry.ToLocalTime().ToString("dd-MM-yyyy HH:mm", CultureInfo.CurrentCulture);

        if (string.Equals(state, "expired", StringComparison.OrdinalIgnoreCase))
        {
            return localAbsolute;
        }

        if (!string.Equals(state, "active", StringComparison.OrdinalIgnoreCase))
        {
            return localAbsolute;
        }

        // Measured at load time. The relative text only changes when the invites reload.
        var remaining = expiry - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            return localAbsolute;
        }

        // Values round up at each unit. 89.2 minutes gives "In 90 min". 90 minutes moves to hours,
        // where 1.5 rounds up to "In 2 hours". 24.5 hours moves to days, where about 1.02 rounds
        // up to "In 2 days".
        if (remaining.TotalMinutes < 90)
        {
            var minutes = Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes));
            return $"In {minutes} min";
        }

        if (remaining.TotalHours < 24)
        {
            var hours = Math.Max(1, (int)Math.Ceiling(remaining.TotalHours));
            return hours == 1 ? "In 1 hour" : $"In {hours} hours";
        }

        var days = Math.Max(1, (int)Math.Ceiling(remaining.TotalDays));
        return days == 1 ? "In 1 day" : $"In {days} days";
    }

    /// <summary>
    /// Missing, null or undefined values give the fallback. Strings are unwrapped. Other kinds come
    /// back as their raw JSON text, so the number 42 becomes "42".
    /// </summary>
    internal static string GetString(JsonElement item, string property, string fallback)
    {
        if (!item.TryGetProperty(property, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return fallback;
        }

        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : value.ToString();
    }

    /// <summary>
    /// Accepts a JSON number that fits Int32, or a string that int.TryParse accepts. Null,
    /// out-of-range values and fractions such as 2.5 give the fallback.
    /// </summary>
    private static int GetInt(JsonElement item, string property, int fallback)
    {
        if (!item.TryGetProperty(property, out var value))
        {
            return fallback;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed))
        {
            return parsed;
        }

        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var fromString))
        {
            return fromString;
        }

        return fallback;
    }

    /// <summary>
    /// Raises the event only on a real change, so repeated calls with the same value stay silent.
    /// </summary>
    private void SetLoading(bool value)
    {
        if (IsLoading == value)
        {
            return;
        }

        IsLoading = value;
        OnPropertyChanged(nameof(IsLoading));
    }

    /// <summary>
    /// Raises every overview field together after a detail load, including the computed
    /// CanManageInvites.
    /// </summary>
    private void OnAllOverviewChanged()
    {
        OnPropertyChanged(nameof(NetworkName));
        OnPropertyChanged(nameof(NetworkType));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Role));
        OnPropertyChanged(nameof(CanManageInvites));
        OnPropertyChanged(nameof(MembershipStatus));
        OnPropertyChanged(nameof(CreatedAt));
        OnPropertyChanged(nameof(JoinedAt));
        OnPropertyChanged(nameof(MemberCount));
        OnPropertyChanged(nameof(ActiveInviteCount));
    }

    /// <summary>
    /// Every call in this class passes nameof explicitly, so the CallerMemberName default is never
    /// used here.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
