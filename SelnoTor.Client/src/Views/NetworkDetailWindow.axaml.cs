/*
 * Shows one NetworkDetailViewModel: when the window opens it loads the view model, then starts a
 * one-minute timer that refreshes the invites silently until the window closes. Every button
 * handler and every timer tick goes through RunAsync, which clears ActionError on success and
 * shows the exception's message on failure.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SelnoTor.Client.ViewModels;

namespace SelnoTor.Client.Views;

/// <summary>
/// One network's overview, members and invites. What an invite action throws is shown in
/// ActionError, never passed on.
/// </summary>
public partial class NetworkDetailWindow : Window
{
    // The expiry text ("In N min") is computed at load, so a silent refresh recomputes it.
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly NetworkDetailViewModel _viewModel;

    public NetworkDetailWindow(NetworkDetailViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;

        Opened += async (_, _) =>
        {
            await _viewModel.LoadAsync();
            // The timer starts only after the first load has finished, so the first silent refresh
            // comes a minute after it.
            _refreshTimer.Start();
        };
        _refreshTimer.Tick += async (_, _) => await RunAsync(() => _viewModel.RefreshInvitesSilentAsync());
        Closed += (_, _) => _refreshTimer.Stop();
    }

    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
            ActionError.Text = "";
        }
        catch (Exception ex)
        {
            ActionError.Text = ex.Message;
        }
    }

    private async void CreateInvite_Click(object? sender, RoutedEventArgs e) =>
        await RunAsync(() => _viewModel.CreateInviteAsync((int)(TtlMinutes.Value ?? 15)));

    private async void RevokeInvite_Click(object? sender, RoutedEventArgs e) =>
        await RunAsync(() => _viewModel.RevokeInviteAsync(
            InvitesGrid.SelectedItem as NetworkInviteRow ?? throw new InvalidOperationException("Select an invite to revoke.")));

    private async void RevokeSelected_Click(object? sender, RoutedEventArgs e) =>
        await RunAsync(() => _viewModel.RevokeInvitesAsync(InvitesGrid.SelectedItems.OfType<NetworkInviteRow>().ToList()));

    private async void Refresh_Click(object? sender, RoutedEventArgs e) =>
        await RunAsync(() => _viewModel.RefreshInvitesAsync());
}
