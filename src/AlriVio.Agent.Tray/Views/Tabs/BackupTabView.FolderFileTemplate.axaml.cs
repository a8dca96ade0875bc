/*
 * Builds in code the visual tree for one list row: a two-column grid with a rounded 28-by-28 icon
 * tile on the left and a name line above a subtitle line on the right. Both text lines bind to the
 * row's data context, and the colours come from theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;

namespace AlriVio.Agent.Tray.Views.Tabs;

public partial class BackupTabView : UserControl
{
    private partial class FolderFileTemplate
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            // The Auto column fits the tile (28 wide plus a 10 right margin, so 38), and the star
            // column takes the rest, so long text is trimmed instead of widening the row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                }
            };

            var iconBorder = new Border
            {
                Width = 28.0,
                Height = 28.0,
                CornerRadius = new CornerRadius(6.0, 6.0, 6.0, 6.0),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0.0, 0.0, 10.0, 0.0)
            };
            Grid.SetColumn(iconBorder, 0);
            // A dynamic resource lookup updates again when the resource changes, so the tile
            // follows a theme switch.
            iconBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BgSecondary"));
            grid.Children.Add(iconBorder);

            var iconText = new TextBlock
            {
                Text = "\uE7C3",
                FontFamily = new FontFamily("Segoe MDL2 Assets,Segoe Fluent Icons"),
                FontSize = 12.0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            iconBorder.Child = iconText;

            var textPanel = new StackPanel
            {
                Spacing = 1.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var nameText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Classes.Add("body");
            // Binding paths are plain strings, so a misspelt property name is not caught at
            // compile time.
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            textPanel.Children.Add(nameText);

            var subtitleText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The body and caption style classes take their look from styles defined elsewhere.
            subtitleText.Classes.Add("caption");
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            textPanel.Children.Add(subtitleText);

            // Each call builds a new grid, so rows never share control instances.
            return grid;
        }
    }
}
