/*
 * Holds one network invite as display strings with numeric sort keys for its dates, and derives
 * from them whether it is archived and a usage label.
 */
using System;

namespace SelnoTor.Client.ViewModels;

public sealed record NetworkInviteRow(
    string InviteId,
    string TokenHint,
    string State,
    string RoleGranted,
    string CreatedAt,
    long CreatedAtSortKey,
    string ExpiresAt,
    long ExpiresAtSortKey,
    string UsedAt,
    string RevokedAt,
    int UsedCount,
    int MaxUses)
{
    /// <summary>
    /// Any state other than "active", compared case-insensitively, counts as archived; this
    /// includes an empty state.
    /// </summary>
    public bool IsArchived =>
        !string.Equals(State, "active", StringComparison.OrdinalIgnoreCase);

    public string Usage
    {
        get
        {
            // Single-use invites show "Used" or "Unused"; other invites show a count, so 2 uses of
            // 5 gives "2/5".
            if (MaxUses == 1)
            {
                return UsedCount > 0 ? "Used" : "Unused";
            }

            return $"{UsedCount}/{MaxUses}";
        }
    }
}
