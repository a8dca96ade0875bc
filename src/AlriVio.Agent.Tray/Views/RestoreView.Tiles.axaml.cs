/*
 * Builds three item templates in code: a selectable snapshot tile, a folder header and a file row.
 * Each method returns a new control tree on every call. None of the bindings name a source, so
 * they resolve against whatever DataContext the returned control inherits, one item at a time.
 * Colors come from resource observables rather than fixed brushes, so they follow resource changes
 * while the control is alive.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace AlriVio.Agent.Tray.Views;

/// <summary>
/// Restore Center view: snapshot tiles to pick a backup set, plus the
/// folder and file rows of the selected set.
/// </summary>
public partial class RestoreView : UserControl
{
    // ============================================================
    // Item templates
    // ============================================================

    /// <summary>Tile for one snapshot: radio selector, label/subtitle and a "recommended" badge.</summary>
    private Control BuildSnapshotTile()
    {
        var tile = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        tile.Classes.Add("snapshot");
        // A snapshot that is not available disables the whole tile, and with it the tap input on
        // the tile.
        tile.Bind(InputElement.IsEnabledProperty, new Binding("IsAvailable"));
        tile.Tapped += SnapshotTile_Tapped;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        tile.Child = grid;

        var radio = new RadioButton
        {
            GroupName = "GuidedSnapshot",
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(radio, 0);
        // TwoWay lets a click on the radio write IsSelected back to the item, while item changes
        // still move the radio.
        radio.Bind(RadioButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        radio.Bind(InputElement.IsEnabledProperty, new Binding("IsAvailable"));
        grid.Children.Add(radio);

        var texts = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            Spacing = 2,
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var label = new TextBlock { FontWeight = FontWeight.SemiBold };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The resource observable pushes a new brush whenever "TextPrimary" resolves differently,
        // instead of reading it once.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextPrimary"));
        texts.Children.Add(label);

        var subtitle = new TextBlock();
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Classes.Add("caption");
        texts.Children.Add(subtitle);

        var badge = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 2, 8, 2),
        };
        Grid.SetColumn(badge, 2);
        // When IsRecommended is false the badge is hidden, and the Auto third column then takes no
        // width.
        badge.Bind(Visual.IsVisibleProperty, new Binding("IsRecommended"));
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("SuccessDimBrush"));
        badge.Bind(Border.BorderBrushProperty, badge.GetResourceObservable("SuccessBrush"));
        grid.Children.Add(badge);

        var badgeText = new TextBlock
        {
            Tag = "i18n:restore.snapshot.badge.recommended",
            Text = "RECOMANDAT",
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
        };
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("SuccessBrush"));
        badge.Child = badgeText;

        return tile;
    }

    /// <summary>Folder header: icon, label and file count.</summary>
    private Control BuildFolderHeader()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };

        panel.Children.Add(new TextBlock { Text = "📁" });

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("DisplayLabel"));
        panel.Children.Add(label);

        var count = new TextBlock();
        // The StringFormat wraps the count in parentheses, so a FileCount of 12 shows as "(12)".
        count.Bind(TextBlock.TextProperty, new Binding("FileCount") { StringFormat = "({0})" });
        count.Classes.Add("muted");
        panel.Children.Add(count);

        return panel;
    }

    /// <summary>File row: name (full path as tooltip) and size.</summary>
    private Control BuildFileRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        // The star column gives the name only the width the Auto size column leaves over, so long
        // names are cut with an ellipsis.
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 0);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The full path goes in the tooltip because the visible name may be truncated.
        name.Bind(ToolTip.TipProperty, new Binding("FullPath"));
        grid.Children.Add(name);

        var size = new TextBlock { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(size, 1);
        size.Bind(TextBlock.TextProperty, new Binding("Size"));
        size.Classes.Add("muted");
        grid.Children.Add(size);

        return grid;
    }
}
