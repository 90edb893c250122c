/*
 * Code-behind for the main window: it installs the code-built row template for the network list,
 * ties the view model's startup connect and realtime work to opening and closing the window, and
 * opens a detail window for a network picked via its Manage button or a double tap.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using SelnoTor.Client.ViewModels;

namespace SelnoTor.Client.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The template ignores its arguments and builds a fresh row each time; the list supplies
        // the item as that row's DataContext.
        NetworksList.ItemTemplate = new FuncDataTemplate<NetworkMembershipViewModel>((_, _) => BuildNetworkRow());

        Opened += async (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                await vm.TryStartupConnectAsync();
            }
        };

        // Handlers run in subscription order, so TryStartupConnectAsync starts before
        // StartRealtimeAsync, but the event does not wait for the first to complete.
        Opened += async (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                await vm.StartRealtimeAsync();
            }
        };

        Closed += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.StopRealtime();
            }
        };
    }

    private void ManageNetwork_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is NetworkMembershipViewModel network)
        {
            OpenNetworkDetail(network);
        }
    }

    /// <summary>
    /// Uses SelectedItem rather than the tapped element, so nothing opens if no item is selected.
    /// </summary>
    private void NetworksList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (NetworksList?.SelectedItem is NetworkMembershipViewModel selected)
        {
            OpenNetworkDetail(selected);
        }
    }

    private void OpenNetworkDetail(NetworkMembershipViewModel network)
    {
        var detailWindow = new NetworkDetailWindow(new NetworkDetailViewModel(network));
        // Passing this makes the main window the owner of the detail window.
        detailWindow.Show(this);
    }
}
