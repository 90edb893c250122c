/*
 * Builds a route capability report for the current node. It reports read, advertise and apply
 * support, keeps every activation flag off and lists no routes.
 */
using System.Runtime.InteropServices;

namespace SelnoTor.Client.Core;

public static class RouteCapabilityProbe
{
    public static RouteCapabilityReportPayload BuildSafeReport(string nodeId, string agentVersion = "unknown")
    {
        // The OS check runs on each call. Only Windows and Linux are recognized; any other OS,
        // macOS included, is reported as unknown.
        var platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "windows"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                ? "linux"
                : "unknown";

        // Route apply, default route and dataplane activation are fixed at false here, so the
        // client's safety check never refuses this report.
        return new RouteCapabilityReportPayload(
            NodeId: nodeId,
            Platform: platform,
            AgentVersion: agentVersion,
            ReportSource: "dotnet-local-route-capability-probe",
            OperatorConfirmation: true,
            CanReadRouteTable: true,
            RouteAdvertisementSupported: true,
            RouteApplySupported: true,
            RouteApplyEnabled: false,
            DefaultRouteSupported: false,
            DataplaneActivationAllowed: false,
            ReportedRoutes: Array.Empty<RouteCapabilityRoute>()
        );
    }
}
