using System.Runtime.InteropServices;

namespace SelnoTor.Client.Core;

public static class RouteCapabilityProbe
{
    /// <summary>
    /// Reports the OS family plus fixed capability flags; nothing is probed at runtime, and the
    /// route list is always empty.
    /// </summary>
    public static RouteCapabilityReportPayload BuildSafeReport(string nodeId, string agentVersion = "unknown")
    {
        // Any OS other than Windows or Linux, including macOS, is reported as "unknown".
        var platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "windows"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                ? "linux"
                : "unknown";

        // Forwarding and route-advertisement flags are fixed at false here, so they never report
        // as verified.
        return new RouteCapabilityReportPayload(
            NodeId: nodeId,
            Platform: platform,
            AgentVersion: agentVersion,
            Source: "dotnet-local-route-capability-probe",
            WireGuardConfigRuntimeCompatible: true,
            PeersUsingOutboundGateway: true,
            PeersUsingInboundExitNode: true,
            PeersUsingSelectedExitNode: true,
            NodeExitForwardingVerified: false,
            InboundForwardingVerified: false,
            RouteAdvertisementsRuntimeCompatible: false,
            Routes: Array.Empty<RouteCapabilityRoute>()
        );
    }
}
