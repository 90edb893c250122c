/*
 * Tests the route-capability client and its scheduler against a RecordingHandler, so no request
 * leaves the process. They check the shape of the POST, the reasons the scheduler gives for
 * skipping or failing, refusal of reports that turn on any route flag, and the minimum reporting
 * interval. The scheduler checks settings first and only then calls the client. Each check that
 * fails is asserted to leave the handler's request list empty.
 */
using System.Net;
using System.Text.Json;
using SelnoTor.Client.Core;

namespace SelnoTor.Tests;

public class RouteCapabilityTests
{
    /// <summary>
    /// The defaults are enabled, 5 minutes, node-1, version 1.2.3 and token t0k. Each test
    /// overrides only the value it exercises.
    /// </summary>
    private static RouteCapabilitySchedulerOptions Options(bool enabled = true, string nodeId = "node-1", string token = "t0k", int minutes = 5) =>
        new(enabled, TimeSpan.FromMinutes(minutes), nodeId, "1.2.3", token);

    [Fact]
    public async Task ReportOnce_SendsSafeReportWithBearerToken()
    {
        var handler = new RecordingHandler();
        var scheduler = new RouteCapabilityReportScheduler(new LocalRouteCapabilityClient(handler.Client()));

        var result = await scheduler.ReportOnceAsync(Options());

        // With the handler's default 200 reply, the scheduler's result record must equal (true,
        // true, 200, "reported").
        Assert.Equal(new RouteCapabilitySchedulerResult(true, true, 200, "reported"), result);
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("/v1/node/route-capability-report", request.RequestUri!.AbsolutePath);
        // The configured token travels as a Bearer Authorization header.
        Assert.Equal("Bearer t0k", request.Headers.Authorization!.ToString());
        // The body carries the node id and version from the options, a fixed report source and
        // operator confirmation. All three enabling flags are false and the routes array is empty.
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("node-1", json.GetProperty("node_id").GetString());
        Assert.Equal("1.2.3", json.GetProperty("agent_version").GetString());
        Assert.Equal("dotnet-local-route-capability-probe", json.GetProperty("report_source").GetString());
        Assert.True(json.GetProperty("operator_confirmation").GetBoolean());
        Assert.False(json.GetProperty("route_apply_enabled").GetBoolean());
        Assert.False(json.GetProperty("default_route_supported").GetBoolean());
        Assert.False(json.GetProperty("dataplane_activation_allowed").GetBoolean());
        Assert.Equal(0, json.GetProperty("reported_routes").GetArrayLength());
    }

    [Fact]
    public async Task ReportOnce_SkipsOrFailsWithoutSettingsAndReportsRejection()
    {
        var handler = new RecordingHandler(HttpStatusCode.Unauthorized);
        var scheduler = new RouteCapabilityReportScheduler(new LocalRouteCapabilityClient(handler.Client()));

        // A disabled scheduler reports "scheduler_disabled", even though the node id is empty too.
        // Only this case has true in the second field.
        Assert.Equal(new RouteCapabilitySchedulerResult(false, true, null, "scheduler_disabled"),
            await scheduler.ReportOnceAsync(Options(enabled: false, nodeId: "")));
        // A node id of a single space counts as missing, so whitespace is treated like empty.
        Assert.Equal(new RouteCapabilitySchedulerResult(false, false, null, "node_id_missing"),
            await scheduler.ReportOnceAsync(Options(nodeId: " ")));
        Assert.Equal(new RouteCapabilitySchedulerResult(false, false, null, "bearer_token_missing"),
            await scheduler.ReportOnceAsync(Options(token: "")));
        // None of the three settings failures sent anything.
        Assert.Empty(handler.Requests);

        // With valid settings the request is sent. The handler's 401 then shows up as
        // "controller_rejected" carrying that status code.
        Assert.Equal(new RouteCapabilitySchedulerResult(true, false, 401, "controller_rejected"),
            await scheduler.ReportOnceAsync(Options()));
    }

    [Fact]
    public async Task Client_RefusesUnsafeFlagsBeforeSendingAndOmitsBlankToken()
    {
        var handler = new RecordingHandler();
        var client = new LocalRouteCapabilityClient(handler.Client());
        var safe = RouteCapabilityProbe.BuildSafeReport("node-1");

        // Each variant turns on exactly one flag through a record with-expression.
        foreach (var unsafeReport in new[]
                 {
                     safe with { RouteApplyEnabled = true },
                     safe with { DefaultRouteSupported = true },
                     safe with { DataplaneActivationAllowed = true },
                 })
        {
            // The client throws for each variant before the request reaches the handler.
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.ReportNodeAuthenticatedRouteCapabilityAsync(unsafeReport, "t0k"));
        }

        Assert.Empty(handler.Requests);

        // A token of only spaces still sends the report, but with no Authorization header at all.
        using var response = await client.ReportNodeAuthenticatedRouteCapabilityAsync(safe, "  ");
        Assert.Null(Assert.Single(handler.Requests).Request.Headers.Authorization);
    }

    [Fact]
    public async Task RunPeriodic_RefusesIntervalUnderFiveMinutes()
    {
        var handler = new RecordingHandler();
        var scheduler = new RouteCapabilityReportScheduler(new LocalRouteCapabilityClient(handler.Client()));

        // An interval of 4 minutes is below the 5-minute minimum, so the call throws before any
        // report is sent.
        await Assert.ThrowsAsync<InvalidOperationException>(() => scheduler.RunPeriodicAsync(Options(minutes: 4)));
        Assert.Empty(handler.Requests);
    }
}
