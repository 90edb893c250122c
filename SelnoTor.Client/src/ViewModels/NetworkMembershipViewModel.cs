/*
 * Holds one network membership as observable strings and derives display text and an invite
 * permission from them.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SelnoTor.Client.ViewModels;

public sealed partial class NetworkMembershipViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _slug = "";

    [ObservableProperty]
    private string _role = "";

    [ObservableProperty]
    private string _type = "";

    [ObservableProperty]
    private string _status = "";

    /// <summary>
    /// Role is compared ignoring case, so "Admin" or "OWNER" also allow invites; any other role,
    /// including empty, allows none.
    /// </summary>
    public bool CanGenerateInvite =>
        string.Equals(Role, "owner", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase);

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Slug : Name;

    /// <summary>
    /// A Slug of "core" and a Type of "mesh" give "core · mesh"; a blank Type gives just "core".
    /// </summary>
    public string Detail => string.IsNullOrWhiteSpace(Type) ? Slug : $"{Slug} · {Type}";

    public string StatusPrefix => "Status";

    public string StatusText => Status;

    public string StatusSuffix => Role;
}
