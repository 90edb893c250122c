/*
 * Builds in code the visual row shown for each network in the main window's list: a three-column
 * grid holding name and detail text, a status line made of prefix, status and suffix pieces, and
 * the action controls. Text blocks bind to properties of the row's data context, which is the list
 * item. The Manage button keeps that same item in its Tag so the click handler in the other
 * partial class can tell which network was chosen. The checkbox instead binds two-way to a setting
 * on the window's own view model, not on the row item.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelnoTor.Client.Views;

public partial class MainWindow : Window
{
    private Border BuildNetworkRow()
    {
        // The star columns split the width left after the Auto action column in a 2.1 to 1.7
        // ratio; for example, 380 px left over gives 210 px for the name and 170 px for the
        // status. Two rows are declared, but every panel below spans both of them.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2.1*,1.7*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 14,
            RowSpacing = 4
        };

        var namePanel = new StackPanel
        {
            Spacing = 3
        };
        // Spanning both rows keeps the name stack in a single cell, so its two lines are laid out
        // by the StackPanel and not by the grid rows.
        Grid.SetRow(namePanel, 0);
        Grid.SetRowSpan(namePanel, 2);
        Grid.SetColumn(namePanel, 0);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // A binding with a path but no source resolves against the row's DataContext, so this
        // reads DisplayName from the list item.
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        namePanel.Children.Add(nameText);

        var detailText = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // The muted class is the only hook for restyling the secondary text, so the prefix and
        // suffix below get it too.
        detailText.Classes.Add("muted");
        namePanel.Children.Add(detailText);

        grid.Children.Add(namePanel);

        var statusPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(statusPanel, 0);
        Grid.SetRowSpan(statusPanel, 2);
        Grid.SetColumn(statusPanel, 1);

        var statusPrefixText = new TextBlock
        {
            FontSize = 12
        };
        statusPrefixText.Bind(TextBlock.TextProperty, new Binding("StatusPrefix"));
        statusPrefixText.Classes.Add("muted");
        statusPanel.Children.Add(statusPrefixText);

        var statusText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusPanel.Children.Add(statusText);

        var statusSuffixText = new TextBlock
        {
            FontSize = 12
        };
        statusSuffixText.Bind(TextBlock.TextProperty, new Binding("StatusSuffix"));
        statusSuffixText.Classes.Add("muted");
        statusPanel.Children.Add(statusSuffixText);

        grid.Children.Add(statusPanel);

        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(actionPanel, 0);
        Grid.SetRowSpan(actionPanel, 2);
        Grid.SetColumn(actionPanel, 2);

        var manageText = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold,
            Text = "Manage"
        };
        manageText.Classes.Add("hardButtonText");

        var manageSurface = new Border
        {
            Child = manageText
        };
        manageSurface.Classes.Add("hardButtonSurface");
        manageSurface.Classes.Add("hardButtonSurfaceSecondary");

        var manageButton = new Button
        {
            Content = manageSurface
        };
        manageButton.Click += ManageNetwork_Click;
        // A Binding with no path binds Tag to the DataContext itself, the whole row item, which
        // ManageNetwork_Click reads back to decide which network to open.
        manageButton.Bind(TagProperty, new Binding());
        manageButton.Classes.Add("secondaryButton");
        manageButton.Classes.Add("hardSurfaceButton");
        actionPanel.Children.Add(manageButton);

        var startupConnectCheckBox = new CheckBox
        {
            Content = "Forbind ved opstart"
        };
        // The path starts from the DataContext of the nearest ancestor Window, so every row's
        // checkbox reads and writes the same window-level StartupConnectEnabled value, and all
        // rows show the same state.
        startupConnectCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("DataContext.StartupConnectEnabled")
        {
            Mode = BindingMode.TwoWay,
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        });
        actionPanel.Children.Add(startupConnectCheckBox);

        grid.Children.Add(actionPanel);

        var row = new Border
        {
            Child = grid
        };
        // The returned Border is the template's root, and its networkRow class is the hook for
        // styling the row as a whole.
        row.Classes.Add("networkRow");
        return row;
    }
}
