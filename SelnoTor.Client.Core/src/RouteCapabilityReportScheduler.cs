/*
 * Sends a node's route capability report through LocalRouteCapabilityClient, either once or
 * repeatedly. ReportOnceAsync checks the options, builds the report with RouteCapabilityProbe and
 * maps the HTTP response to a result with a reason code. RunPeriodicAsync calls it in a loop,
 * waiting the interval between calls, until cancelled.
 */
namespace SelnoTor.Client.Core;

public sealed class RouteCapabilityReportScheduler
{
    private readonly LocalRouteCapabilityClient _client;

    public RouteCapabilityReportScheduler(LocalRouteCapabilityClient client)
    {
        _client = client;
    }

    public async Task<RouteCapabilitySchedulerResult> ReportOnceAsync(RouteCapabilitySchedulerOptions options, CancellationToken cancellationToken = default)
    {
        // Enabled is checked first, so a disabled scheduler returns "scheduler_disabled" even when the node
        // id or token is missing.
        if (!options.Enabled)
        {
            return new RouteCapabilitySchedulerResult(Attempted: false, Success: true, StatusCode: null, Reason: "scheduler_disabled");
        }

        // The node id is checked before the token, so when both are blank the reason is
        // "node_id_missing". Unlike the disabled case, these checks report Success false.
        if (string.IsNullOrWhiteSpace(options.NodeId))
        {
            return new RouteCapabilitySchedulerResult(Attempted: false, Success: false, StatusCode: null, Reason: "node_id_missing");
        }

        if (string.IsNullOrWhiteSpace(options.BearerToken))
        {
            return new RouteCapabilitySchedulerResult(Attempted: false, Success: false, StatusCode: null, Reason: "bearer_token_missing");
        }

        // A blank or whitespace agent version is sent as "unknown".
        var report = RouteCapabilityProbe.BuildSafeReport(
            options.NodeId,
            agentVersion: string.IsNullOrWhiteSpace(options.AgentVersion) ? "unknown" : options.AgentVersion);
        using var response = await _client.ReportNodeAuthenticatedRouteCapabilityAsync(report, options.BearerToken, cancellationToken).ConfigureAwait(false);
        // Any returned status counts as Attempted, but only 2xx codes give "reported".
        return new RouteCapabilitySchedulerResult(
            Attempted: true,
            Success: response.IsSuccessStatusCode,
            StatusCode: (int)response.StatusCode,
            Reason: response.IsSuccessStatusCode ? "reported" : "controller_rejected");
    }

    public async Task RunPeriodicAsync(RouteCapabilitySchedulerOptions options, CancellationToken cancellationToken = default)
    {
        if (!options.Enabled)
        {
            return;
        }

        // Exactly 5 minutes passes, while 4 minutes 59 seconds throws before any report is sent.
        if (options.Interval < TimeSpan.FromMinutes(5))
        {
            throw new InvalidOperationException("Route capability reporting interval must be at least 5 minutes.");
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            // The result is discarded, so a rejected or skipped report does not stop the loop.
            await ReportOnceAsync(options, cancellationToken).ConfigureAwait(false);
            await Task.Delay(options.Interval, cancellationToken).ConfigureAwait(false);
        }
    }
}
