// The core library's example: runs one call of LocalApiClient, or the route capability report,
// against the local service (LocalApiClient.DefaultBaseUrl, or SELNOTOR_LOCAL_API_URL) and prints
// the reply.
using SelnoTor.Client.Core;

const string Usage =
    "usage: CALL [ARGS]; CALL is status, diagnostics, logs, update-check, update-download, update-apply, " +
    "vpn on|off, networks, contract, detail SLUG, members SLUG, invites SLUG, create-network NAME SLUG, " +
    "join SLUG TOKEN, create-invite SLUG TTL_MINUTES, revoke SLUG INVITE_ID, revoke-batch SLUG INVITE_ID..., " +
    "report NODE_ID TOKEN, report-every MINUTES NODE_ID TOKEN";

// One HttpClient carries the base address for both clients, so SELNOTOR_LOCAL_API_URL moves the
// API calls and the route reports together.
var http = new HttpClient
{
    BaseAddress = new Uri(Environment.GetEnvironmentVariable("SELNOTOR_LOCAL_API_URL") ?? LocalApiClient.DefaultBaseUrl),
};
var api = new LocalApiClient(http);
var scheduler = new RouteCapabilityReportScheduler(new LocalRouteCapabilityClient(http));

// A missing argument throws ArgumentException carrying the usage text, which the catch below
// prints with exit code 1. For example, "detail" with no slug fails at Arg(1).
string Arg(int index) => index < args.Length ? args[index] : throw new ArgumentException(Usage);

// The node id and bearer token sit at args[first] and args[first + 1]. "report N T" uses Report(1,
// 5) with a fixed five minutes, while "report-every 10 N T" uses Report(2, 10), so there the
// interval comes first.
RouteCapabilitySchedulerOptions Report(int first, double minutes) =>
    new(Enabled: true, TimeSpan.FromMinutes(minutes), NodeId: Arg(first), AgentVersion: "example", BearerToken: Arg(first + 1));

try
{
    // No argument gives null and falls to the usage error, as do an unknown call and a vpn value
    // other than on or off. A non-numeric TTL or interval throws FormatException from int.Parse or
    // double.Parse. revoke-batch hands every argument after the slug to the client unfiltered, and
    // the single report's result is printed through ToString.
    var reply = args.FirstOrDefault() switch
    {
        "status" => await api.GetStatusAsync(),
        "diagnostics" => await api.GetDiagnosticsAsync(),
        "logs" => await api.GetLogsAsync(),
        "update-check" => await api.CheckUpdateAsync(),
        "update-download" => await api.DownloadUpdateAsync(),
        "update-apply" => await api.ApplyUpdateAsync(),
        "vpn" => await api.SetVpnStateAsync(Arg(1) switch
        {
            "on" => true,
            "off" => false,
            _ => throw new ArgumentException(Usage),
        }),
        "networks" => await api.GetNetworksAsync(),
        "contract" => await api.GetNetworkContractAsync(),
        "detail" => await api.GetNetworkDetailAsync(Arg(1)),
        "members" => await api.GetNetworkMembersAsync(Arg(1)),
        "invites" => await api.GetNetworkInviteHistoryAsync(Arg(1)),
        "create-network" => await api.CreateNetworkAsync(Arg(1), Arg(2)),
        "join" => await api.JoinNetworkAsync(Arg(1), Arg(2)),
        "create-invite" => await api.CreateInviteAsync(Arg(1), int.Parse(Arg(2))),
        "revoke" => await api.RevokeInviteAsync(Arg(1), Arg(2)),
        "revoke-batch" => await api.RevokeInvitesAsync(Arg(1), args.Skip(2)),
        "report" => (await scheduler.ReportOnceAsync(Report(1, 5))).ToString(),
        "report-every" => await RunPeriodicAsync(Report(2, double.Parse(Arg(1)))),
        _ => throw new ArgumentException(Usage),
    };

    Console.WriteLine(reply);
    return 0;
}
catch (Exception ex) when (ex is LocalApiException or ArgumentException or FormatException or InvalidOperationException or HttpRequestException)
{
    // Only the exception types in the filter reach here and end with exit code 1; any other
    // exception propagates out of the program.
    Console.Error.WriteLine(ex.Message);
    return 1;
}

async Task<string> RunPeriodicAsync(RouteCapabilitySchedulerOptions options)
{
    using var stop = new CancellationTokenSource();
    // Ctrl+C becomes a cancellation: setting e.Cancel keeps the process alive, and cancelling the
    // token ends the scheduler's loop.
    Console.CancelKeyPress += (_, e) =>
    {
        e.Cancel = true;
        stop.Cancel();
    };

    Console.WriteLine($"Reporting every {options.Interval.TotalMinutes} minutes until Ctrl+C.");
    try
    {
        // Cancellation ends the loop with OperationCanceledException, which is swallowed so the
        // call returns "Stopped.", printed above with exit code 0.
        await scheduler.RunPeriodicAsync(options, stop.Token);
    }
    catch (OperationCanceledException)
    {
    }

    return "Stopped.";
}
