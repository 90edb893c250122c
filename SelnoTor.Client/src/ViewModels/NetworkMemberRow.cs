/*
 * Immutable, display-ready row for one network member in the detail view.
 */
namespace SelnoTor.Client.ViewModels;

public sealed record NetworkMemberRow(
        string DisplayName,
        string Role,
        string Status,
        string JoinedAt,
        string LastSeen);
