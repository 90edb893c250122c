/*
 * Sends a node's route capability report as a JSON POST through a caller-supplied HttpClient. Both
 * public methods route through one path: check the payload's three activation flags, build the
 * request with an optional bearer token, then send it. The caller owns the returned response.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;

namespace SelnoTor.Client.Core;

/// <summary>
/// Each property is serialized under the snake_case name given in its JsonPropertyName attribute,
/// not under the C# name.
/// </summary>
public sealed record RouteCapabilityReportPayload(
    [property: JsonPropertyName("node_id")] string NodeId,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("agent_version")] string AgentVersion,
    [property: JsonPropertyName("report_source")] string ReportSource,
    [property: JsonPropertyName("operator_confirmation")] bool OperatorConfirmation,
    [property: JsonPropertyName("can_read_route_table")] bool CanReadRouteTable,
    [property: JsonPropertyName("route_advertisement_supported")] bool RouteAdvertisementSupported,
    [property: JsonPropertyName("route_apply_supported")] bool RouteApplySupported,
    [property: JsonPropertyName("route_apply_enabled")] bool RouteApplyEnabled,
    [property: JsonPropertyName("default_route_supported")] bool DefaultRouteSupported,
    [property: JsonPropertyName("dataplane_activation_allowed")] bool DataplaneActivationAllowed,
    [property: JsonPropertyName("reported_routes")] IReadOnlyList<RouteCapabilityRoute> ReportedRoutes);

public sealed record RouteCapabilityRoute(
    [property: JsonPropertyName("cidr")] string Cidr,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("active")] bool Active);

public sealed class LocalRouteCapabilityClient
{
    /// <summary>
    /// A relative path, so the injected HttpClient needs a BaseAddress, or SendAsync throws.
    /// </summary>
    public const string NodeAuthenticatedRouteCapabilityEndpoint = "/v1/node/route-capability-report";

    private readonly HttpClient _httpClient;

    public LocalRouteCapabilityClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<HttpResponseMessage> ReportRouteCapabilityAsync(
        RouteCapabilityReportPayload payload,
        CancellationToken cancellationToken = default)
    {
        // Passing a null token means the request goes out with no Authorization header.
        return ReportNodeAuthenticatedRouteCapabilityAsync(payload, bearerToken: null, cancellationToken);
    }

    public async Task<HttpResponseMessage> ReportNodeAuthenticatedRouteCapabilityAsync(
        RouteCapabilityReportPayload payload,
        string? bearerToken,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the request is built, so a payload that fails it never reaches
        // the network.
        ValidateSafePayload(payload);

        // The using disposes the request and its JSON content once SendAsync completes; the
        // response is not disposed here.
        using var request = new HttpRequestMessage(HttpMethod.Post, NodeAuthenticatedRouteCapabilityEndpoint);
        // A null, empty or whitespace-only token leaves the header off.
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }

        request.Content = JsonContent.Create(payload);
        return await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws on the first of these three flags that is true, in this order; the payload's other
    /// flags and its routes are not checked.
    /// </summary>
    private static void ValidateSafePayload(RouteCapabilityReportPayload payload)
    {
        if (payload.RouteApplyEnabled)
        {
            throw new InvalidOperationException("Route apply is disabled.");
        }

        if (payload.DefaultRouteSupported)
        {
            throw new InvalidOperationException("Default route support is disabled.");
        }

        if (payload.DataplaneActivationAllowed)
        {
            throw new InvalidOperationException("Dataplane activation is disabled.");
        }
    }
}
