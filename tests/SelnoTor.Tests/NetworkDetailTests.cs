/*
 * Exercises NetworkDetailViewModel against the shared local service. It covers loading the
 * overview, members and invites; creating, revoking and refreshing invites; permission and state
 * refusals; expiry text; and rejecting a reply that holds a forbidden marker. Read-only checks use
 * networks the service already serves, such as holm-family and makerspace. Invite tests each
 * create a new network with a random slug, so they start from an empty invite list and never see
 * invites made by other tests.
 */
using System.Text.RegularExpressions;
using SelnoTor.Client.Core;
using SelnoTor.Client.ViewModels;
using SelnoTor.Stubs.LocalService;

namespace SelnoTor.Tests;

public class NetworkDetailTests
{
    /// <summary>
    /// One API client per test instance. It is used to create networks and invites directly,
    /// bypassing the view model.
    /// </summary>
    private readonly LocalApiClient _api = new();

    public NetworkDetailTests() => LocalService.Start();

    /// <summary>
    /// Builds the view model from a bare membership whose name equals its slug. LoadAsync later
    /// replaces these fields with the service's data.
    /// </summary>
    private static NetworkDetailViewModel Detail(string slug, string role) =>
        new(new NetworkMembershipViewModel { Name = slug, Slug = slug, Role = role });

    /// <summary>
    /// A network of this user's own, so that each test starts from no invites.
    /// </summary>
    private async Task<NetworkDetailViewModel> OwnedNetworkAsync()
    {
        // The first 8 characters of a GUID in "N" format make each slug unique, for example
        // test-3f9a1c0e.
        var slug = "test-" + Guid.NewGuid().ToString("N")[..8];
        await _api.CreateNetworkAsync("Test " + slug, slug);
        // The network was just created by this client, so the test treats the user as its owner.
        var detail = Detail(slug, "owner");
        await detail.LoadAsync();
        return detail;
    }

    [Fact]
    public async Task Load_ShowsOverviewMembersAndInviteHistory()
    {
        var detail = Detail("holm-family", "member");

        await detail.LoadAsync();

        Assert.Null(detail.ErrorMessage);
        // Detail was given role "member", yet the loaded role is "owner": the role shown comes
        // from the service, not from the membership passed in.
        Assert.Equal(("Holm Family", "private", "owner", "active"), (detail.NetworkName, detail.NetworkType, detail.Role, detail.MembershipStatus));
        Assert.True(detail.CanManageInvites);
        Assert.Equal(3, detail.MemberCount);
        Assert.Contains(detail.Members, m => m is { DisplayName: "Bo Holm", Role: "admin" });
        // The predicate form of Single requires exactly one invite with this id and returns it.
        var expired = Assert.Single(detail.Invites, i => i.InviteId == "inv-a3");
        Assert.Equal(("expired", "hf-5b8", "Unused", true), (expired.State, expired.TokenHint, expired.Usage, expired.IsArchived));
        Assert.False(detail.IsLoading);
    }

    [Fact]
    public async Task Load_FailureShowsInErrorMessage()
    {
        var detail = Detail("no-such-network", "owner");

        await detail.LoadAsync();

        // A failed load does not throw. The HTTP status and the service's error code both end up
        // in ErrorMessage.
        Assert.Contains("HTTP 404", detail.ErrorMessage);
        Assert.Contains("network_not_found", detail.ErrorMessage);
    }

    [Fact]
    public async Task CreateInvite_ShowsTheTokenOnceAndTheNewActiveRow()
    {
        var detail = await OwnedNetworkAsync();

        await detail.CreateInviteAsync(15);

        // The full token is 32 lowercase hex characters, and its hint is the first six of them.
        Assert.Matches("^[0-9a-f]{32}$", detail.LatestInviteToken);
        Assert.Equal(detail.LatestInviteToken[..6], detail.LatestInviteTokenHint);
        var row = Assert.Single(detail.Invites);
        // A 15-minute lifetime shows as "In 15 min".
        Assert.Equal(("active", detail.LatestInviteTokenHint, "In 15 min"), (row.State, row.TokenHint, row.ExpiresAt));
        Assert.Equal($"Created invite {row.InviteId}. Full token is only shown once.", detail.InviteActionMessage);
        Assert.Equal(1, detail.ActiveInviteCount);
        Assert.False(detail.IsInviteActionBusy);
    }

    [Fact]
    public async Task RevokeInvite_RevokesOneRow()
    {
        var detail = await OwnedNetworkAsync();
        // Called without an argument, so the view model's default lifetime is used.
        await detail.CreateInviteAsync();

        await detail.RevokeInviteAsync(detail.Invites[0]);

        Assert.Equal("revoked", Assert.Single(detail.Invites).State);
        Assert.Equal($"Invite {detail.Invites[0].InviteId} revoked.", detail.InviteActionMessage);
        Assert.Equal(0, detail.ActiveInviteCount);
    }

    [Fact]
    public async Task RevokeInvites_SendsOnlyActiveRowsAndShowsTheCounts()
    {
        var detail = await OwnedNetworkAsync();
        for (var i = 0; i < 3; i++)
        {
            await detail.CreateInviteAsync();
        }

        // Three active invites go in and one is revoked alone. The bulk call is then given all
        // three rows.
        await detail.RevokeInviteAsync(detail.Invites[0]);
        await detail.RevokeInvitesAsync(detail.Invites.ToList());

        // "Revoked 2, Skipped 0" shows the already-revoked row was filtered out before sending,
        // not sent and skipped.
        Assert.Equal("Revoked 2 invite(s). Skipped 0.", detail.InviteActionMessage);
        Assert.All(detail.Invites, i => Assert.Equal("revoked", i.State));
        // With no active rows left, the call throws before any request and gives this exact
        // message.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => detail.RevokeInvitesAsync(detail.Invites.ToList()));
        Assert.Equal("Select at least one active invite.", none.Message);
    }

    [Fact]
    public async Task RefreshInvites_ReloadsWithAndWithoutItsMessage()
    {
        var detail = await OwnedNetworkAsync();
        // This invite is created behind the view model's back, so only a refresh can reveal it.
        await _api.CreateInviteAsync(detail.NetworkSlug, 15);
        var changed = new List<string?>();
        // Records every property name raised, so the test can check that ActiveInviteCount
        // notified the UI.
        detail.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await detail.RefreshInvitesAsync();
        Assert.Single(detail.Invites);
        Assert.Equal(1, detail.ActiveInviteCount);
        Assert.Contains(nameof(detail.ActiveInviteCount), changed);
        Assert.Equal("Invite history refreshed.", detail.InviteActionMessage);

        await detail.RevokeInviteAsync(detail.Invites[0]);
        await _api.CreateInviteAsync(detail.NetworkSlug, 15);
        // The silent refresh reloads the two invites but keeps the previous revoke message. The
        // assertion also expects the revoked invite to be listed first after the reload.
        await detail.RefreshInvitesSilentAsync();
        Assert.Equal(2, detail.Invites.Count);
        Assert.Equal($"Invite {detail.Invites[0].InviteId} revoked.", detail.InviteActionMessage);
    }

    [Fact]
    public async Task InviteActions_RefusedForPlainMemberAndOnAStateOtherThanRevoked()
    {
        // A plain member of makerspace gets CanManageInvites false. All three actions throw, and
        // the first invite is still active, so nothing changed on the service.
        var member = Detail("makerspace", "member");
        await member.LoadAsync();
        Assert.False(member.CanManageInvites);
        await Assert.ThrowsAsync<InvalidOperationException>(() => member.CreateInviteAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => member.RevokeInviteAsync(member.Invites[0]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => member.RevokeInvitesAsync(member.Invites));
        Assert.Equal("active", member.Invites[0].State);

        var owner = Detail("holm-family", "owner");
        await owner.LoadAsync();
        // Even an owner cannot revoke an invite whose state is "used"; the message names the state
        // found.
        var used = await Assert.ThrowsAsync<InvalidOperationException>(() => owner.RevokeInviteAsync(owner.Invites.Single(i => i.InviteId == "inv-a2")));
        Assert.Equal("Unexpected revoke state: used", used.Message);
    }

    [Fact]
    public async Task ExpiryText_CountsMinutesHoursAndDaysAndShowsPastTimes()
    {
        var detail = await OwnedNetworkAsync();
        // Lifetimes of 30, 120 and 2880 minutes should read "In 30 min", "In 2 hours" and "In 2
        // days", in creation order.
        foreach (var minutes in new[] { 30, 120, 2880 })
        {
            await _api.CreateInviteAsync(detail.NetworkSlug, minutes);
        }

        await detail.RefreshInvitesAsync();
        Assert.Equal(["In 30 min", "In 2 hours", "In 2 days"], detail.Invites.Select(i => i.ExpiresAt));

        var holm = Detail("holm-family", "owner");
        await holm.LoadAsync();
        // An expiry already in the past, such as expired invite inv-a3, shows as an absolute date
        // and time instead of a relative text.
        Assert.Matches(new Regex(@"^\d\d-\d\d-\d{4} \d\d:\d\d$"), holm.Invites.Single(i => i.InviteId == "inv-a3").ExpiresAt);
    }

    [Fact]
    public async Task Load_RefusesAReplyHoldingAForbiddenTokenMarker()
    {
        var detail = await OwnedNetworkAsync();
        // Adds a member straight into the shared service state, so the next members reply carries
        // this name. LoadAsync then reports the marker in ErrorMessage.
        LocalService.State.Networks.Single(n => n.Slug == detail.NetworkSlug).Members
            .Add(new Member { DisplayName = "Keeper of Secrets" });

        await detail.LoadAsync();

        Assert.Equal("Forbidden token marker 'secret' found in members response.", detail.ErrorMessage);
    }
}
