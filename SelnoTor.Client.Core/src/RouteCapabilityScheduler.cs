/*
 * Holds immutable scheduler settings, plus a record of whether one attempt ran, succeeded, and
 * why.
 */
namespace SelnoTor.Client.Core;

public sealed record RouteCapabilitySchedulerOptions(
    bool Enabled,
    TimeSpan Interval,
    string NodeId,
    string AgentVersion,
    string BearerToken);

/// <summary>
/// StatusCode is nullable, so a result can carry no status code.
/// </summary>
public sealed record RouteCapabilitySchedulerResult(
    bool Attempted,
    bool Success,
    int? StatusCode,
    string Reason);
