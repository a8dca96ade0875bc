/*
 * Builds the backup tab control by loading its Avalonia XAML markup into itself on construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using AlriVio.Agent.Tray.ViewModels;

namespace AlriVio.Agent.Tray.Views.Tabs;

public partial class BackupTabView : UserControl
{
    public BackupTabView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
