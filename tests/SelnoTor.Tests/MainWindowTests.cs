/*
 * Drives the main window and its view model against the shared local service. The Avalonia tests
 * show a real headless window, wait until networks have loaded, and then inspect or click the
 * realized visual tree. The plain facts use the view model alone. They cover stopping the realtime
 * loop, the startup-connect setting saved to disk and read by the next view model, and reading
 * that setting from a missing or broken file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelnoTor.Client.Core;
using SelnoTor.Client.ViewModels;
using SelnoTor.Client.Views;

namespace SelnoTor.Tests;

public class MainWindowTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test ensures the shared host is running.
    /// Repeated calls reuse the one Lazy host.
    /// </summary>
    public MainWindowTests() => LocalService.Start();

    private static async Task<(MainWindow Window, MainWindowViewModel ViewModel)> ShowMainWindowAsync()
    {
        var viewModel = new MainWindowViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // Waiting for the makerspace row shows the networks came from the service. RunJobs then
        // flushes queued dispatcher work so row templates exist before tests search the visual
        // tree.
        await LocalService.WaitUntil(() => viewModel.Networks.Any(n => n.Slug == "makerspace"));
        Dispatcher.UIThread.RunJobs();
        return (window, viewModel);
    }

    [AvaloniaFact]
    public async Task MainWindow_ListsNetworksThroughTheRowTemplate()
    {
        var (window, _) = await ShowMainWindowAsync();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Holm Family", texts);
        Assert.Contains("holm-family · private", texts);
        Assert.Contains("active", texts);
        Assert.Contains("owner", texts);
        Assert.Contains("makerspace · community", texts);
        window.Close();
    }

    /// <summary>
    /// A plain Fact, not an AvaloniaFact, because this test uses only the view model and needs no
    /// window.
    /// </summary>
    [Fact]
    public async Task Realtime_LoadsUntilStopped()
    {
        var viewModel = new MainWindowViewModel();

        var realtime = viewModel.StartRealtimeAsync();
        await LocalService.WaitUntil(() => viewModel.Networks.Count >= 2);
        viewModel.StopRealtime();

        // WhenAny returns whichever task finishes first. Same passes only if the realtime task
        // ended within 2000 ms of StopRealtime, rather than the delay winning.
        Assert.Same(realtime, await Task.WhenAny(realtime, Task.Delay(2000)));
        Assert.Null(viewModel.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task ManageAndDoubleClick_OpenTheNetworkDetailWindow()
    {
        var (window, viewModel) = await ShowMainWindowAsync();

        // Each row's Manage button carries its row view model in Tag. Single requires exactly one
        // button for holm-family.
        var manage = window.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Tag is NetworkMembershipViewModel { Slug: "holm-family" });
        manage.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var list = window.GetVisualDescendants().OfType<ListBox>().Single();
        list.SelectedItem = viewModel.Networks.Single(n => n.Slug == "makerspace");
        var row = list.ContainerFromIndex(list.SelectedIndex)!;
        // The point (20, 10) inside the selected row is turned into window coordinates. The two
        // down/up pairs that follow make one double click.
        var point = row.TranslatePoint(new Point(20, 10), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);

        var opened = window.OwnedWindows.OfType<NetworkDetailWindow>()
            .Select(w => ((NetworkDetailViewModel)w.DataContext!).NetworkSlug).ToList();
        // The expected order is the Manage click first, then the double click. Each opened detail
        // window is owned by the main window.
        Assert.Equal(["holm-family", "makerspace"], opened);
        window.Close();
    }

    [Fact]
    public async Task StartupConnect_SavedSettingDecidesTheNextStart()
    {
        var api = new LocalApiClient();
        foreach (var enabled in new[] { true, false })
        {
            // Switching the VPN off at the start of each round means the later status reflects
            // only what the startup connect did.
            await api.SetVpnStateAsync(false);
            // Setting the value on a throwaway view model saves it. The next view model must read
            // it back from disk.
            new MainWindowViewModel().StartupConnectEnabled = enabled;

            var nextStart = new MainWindowViewModel();
            Assert.Equal(enabled, nextStart.StartupConnectEnabled);
            await nextStart.TryStartupConnectAsync();

            // After the startup connect, the status JSON must show vpn_enabled true when the
            // setting is on and false when it is off.
            Assert.Contains($"\"vpn_enabled\":{enabled.ToString().ToLowerInvariant()}", await api.GetStatusAsync());
        }
    }

    [Fact]
    public void StartupSetting_MissingOrMalformedFileReadsAsOff()
    {
        // LocalApplicationData sits under the temporary folder set by the module initializer, so
        // this file belongs to the tests alone.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelnoTor", "Client", "startup-connect-settings.json");
        Assert.True(StartupConnectSettingsStore.SaveStartupConnectEnabled(true));
        Assert.True(StartupConnectSettingsStore.LoadStartupConnectEnabled());

        // Unreadable JSON and a deleted file must both load as false.
        File.WriteAllText(path, "{ not json");
        Assert.False(StartupConnectSettingsStore.LoadStartupConnectEnabled());

        File.Delete(path);
        Assert.False(StartupConnectSettingsStore.LoadStartupConnectEnabled());
    }
}
