/*
 * Holds the main window's state: the joined networks as rows, a status line, an error line and the
 * connect-at-startup flag, which is read from and written to StartupConnectSettingsStore.
 * StartRealtimeAsync polls the local API's network list on its own CancellationTokenSource, and
 * StopRealtime cancels that source; a new start cancels the previous loop first. Each poll parses
 * the JSON "networks" array into rows and merges them into Networks by position.
 * TryStartupConnectAsync turns the VPN on once when the flag is set and reports the outcome in
 * StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SelnoTor.Client.Core;

namespace SelnoTor.Client.ViewModels;

/// <summary>
/// The main window's networks, kept current while the window is open, and the connect-at-startup
/// setting.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    public static readonly TimeSpan RealtimeInterval = TimeSpan.FromSeconds(5);

    private readonly LocalApiClient _localApi = new();
    private CancellationTokenSource? _realtime;

    [ObservableProperty]
    private bool _startupConnectEnabled = StartupConnectSettingsStore.LoadStartupConnectEnabled();

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private string? _errorMessage;

    public ObservableCollection<NetworkMembershipViewModel> Networks { get; } = [];

    partial void OnStartupConnectEnabledChanged(bool value)
    {
        if (!StartupConnectSettingsStore.SaveStartupConnectEnabled(value))
        {
            // A failed save leaves the property at its new value, so the checkbox and the stored
            // setting can differ until the next successful save.
            StatusMessage = "The connect at startup setting could not be saved.";
        }
    }

    /// <summary>
    /// Turns the VPN on when the saved setting says so. Never throws: a failure goes to
    /// StatusMessage.
    /// </summary>
    public async Task TryStartupConnectAsync()
    {
        if (!StartupConnectEnabled)
        {
            return;
        }

        try
        {
            await _localApi.SetVpnStateAsync(true);
            StatusMessage = "VPN turned on at startup.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not connect at startup: {ex.Message}";
        }
    }

    /// <summary>
    /// Loads the networks now and again every RealtimeInterval until StopRealtime. A failed load
    /// goes to ErrorMessage and the loop goes on.
    /// </summary>
    public async Task StartRealtimeAsync()
    {
        StopRealtime();
        // The loop keeps its own reference, so after StopRealtime nulls the field, or a new start
        // replaces it, this loop still sees its own cancellation.
        var realtime = _realtime = new CancellationTokenSource();

        try
        {
            while (!realtime.IsCancellationRequested)
            {
                await LoadNetworksAsync(realtime.Token);
                // The delay comes after each load, so each new load starts five seconds after the
                // previous one finished. Cancelling during the wait throws
                // OperationCanceledException, which ends the loop below.
                await Task.Delay(RealtimeInterval, realtime.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void StopRealtime()
    {
        _realtime?.Cancel();
        _realtime = null;
    }

    private async Task LoadNetworksAsync(CancellationToken cancellationToken)
    {
        List<NetworkMembershipViewModel> loaded;
        try
        {
            var json = await _localApi.GetNetworksAsync(cancellationToken);
            using var document = JsonDocument.Parse(json);
            // A reply without a "networks" array gives an empty list, which then clears every row.
            // A missing field becomes "" through the default passed to GetString.
            loaded = document.RootElement.TryGetProperty("networks", out var networks) && networks.ValueKind == JsonValueKind.Array
                ? networks.EnumerateArray().Select(item => new NetworkMembershipViewModel
                {
                    Name = NetworkDetailViewModel.GetString(item, "name", ""),
                    Slug = NetworkDetailViewModel.GetString(item, "slug", ""),
                    Role = NetworkDetailViewModel.GetString(item, "role", ""),
                    Type = NetworkDetailViewModel.GetString(item, "type", ""),
                    Status = NetworkDetailViewModel.GetString(item, "status", ""),
                }).ToList()
                : [];
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // When the token has been cancelled the filter lets the exception pass, so a stopped
            // poll leaves the loop instead of setting ErrorMessage. The rows keep their last
            // loaded values.
            ErrorMessage = $"Could not load networks: {ex.Message}";
            return;
        }

        // Unchanged rows stay as they are, so a reload keeps the list's selection.
        for (var i = 0; i < loaded.Count; i++)
        {
            // Example: rows [a, b, c] and a load of [a, x] replace row 1 with x, keep a untouched,
            // and the loop below removes c.
            if (i == Networks.Count)
            {
                Networks.Add(loaded[i]);
            }
            else if ((Networks[i].Name, Networks[i].Slug, Networks[i].Role, Networks[i].Type, Networks[i].Status) !=
                     (loaded[i].Name, loaded[i].Slug, loaded[i].Role, loaded[i].Type, loaded[i].Status))
            {
                Networks[i] = loaded[i];
            }
        }

        while (Networks.Count > loaded.Count)
        {
            Networks.RemoveAt(Networks.Count - 1);
        }

        // Only a successful load clears an earlier error.
        ErrorMessage = null;
    }
}
