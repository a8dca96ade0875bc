/*
 * Builds in code the visual trees for the list items of the Restore tab, with one static factory
 * per item kind: snapshot, folder and temporary area. Each call creates new controls whose
 * bindings resolve by property name against the item's inherited data context. No state is shared
 * between calls, so a factory can run once per item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace AlriVio.Agent.Tray.Views;

public partial class RestoreView : UserControl
{
    /// <summary>
    /// Template-urile pentru elementele listelor din tab-ul Restaurare.
    /// </summary>
    private partial class ItemTemplates
    {
        /// <summary>Snapshot: eticheta + badge "recomandat".</summary>
        public static Control BuildSnapshotItem()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            var label = new TextBlock();
            panel.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            var badge = new TextBlock();
            panel.Children.Add(badge);
            // The badge is shown only when the item's IsRecommended is true, so non-recommended
            // snapshots show just the label.
            badge.Bind(Visual.IsVisibleProperty, new Binding("IsRecommended"));
            // Tag carries a localization key next to the literal fallback text set on the
            // following line; nothing here reads the Tag.
            badge.Tag = "i18n:restore.snapshot.badge.recommended";
            badge.Text = "(RECOMANDAT)";
            // A dynamic resource lookup lets the brush follow later changes to the SuccessBrush
            // resource, such as a theme switch.
            badge.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SuccessBrush"));
            badge.FontSize = 11;

            return panel;
        }

        /// <summary>Folder: icon + nume + numar de fisiere.</summary>
        public static Control BuildFolderItem()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };

            var icon = new TextBlock();
            panel.Children.Add(icon);
            icon.Text = "📁";

            var name = new TextBlock();
            panel.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new Binding("DisplayLabel"));

            var count = new TextBlock();
            panel.Children.Add(count);
            // StringFormat wraps the count in parentheses, so a FileCount of 12 shows as "(12)".
            count.Bind(TextBlock.TextProperty, new Binding("FileCount") { StringFormat = "({0})" });
            count.Classes.Add("muted");

            return panel;
        }

        /// <summary>Zona temporara: nume (tooltip = calea completa) + dimensiune.</summary>
        public static Control BuildTempItem()
        {
            // The star column gives the name all width the Auto-sized size column leaves, so a
            // long name is trimmed instead of pushing the size out of view.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            var name = new TextBlock();
            grid.Children.Add(name);
            Grid.SetColumn(name, 0);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The tooltip shows the full path, which stays readable when the name is cut off with
            // an ellipsis.
            name.Bind(ToolTip.TipProperty, new Binding("FullPath"));
            name.TextTrimming = TextTrimming.CharacterEllipsis;

            var size = new TextBlock();
            grid.Children.Add(size);
            Grid.SetColumn(size, 1);
            size.Bind(TextBlock.TextProperty, new Binding("Size"));
            size.Classes.Add("muted");
            size.Margin = new Thickness(8, 0, 0, 0);

            return grid;
        }
    }
}
