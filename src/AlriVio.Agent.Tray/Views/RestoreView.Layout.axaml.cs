/*
 * Builds the restore view's whole visual tree in code: a mode bar, a body holding the guided,
 * expert and AI panels, and a footer with the action buttons. The three panels share one grid cell
 * and show or hide through bindings to the view model's mode flags, so switching mode is purely a
 * view-model change. Almost every value shown comes from bindings to DataContext properties by
 * name. Colours come through dynamic theme-resource bindings. Named controls are registered into a
 * single NameScope, which InitializeComponent attaches and completes only after every builder has
 * run.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using AlriVio.Agent.Core;
using AlriVio.Agent.Tray.ViewModels;

namespace AlriVio.Agent.Tray.Views;

public partial class RestoreView : UserControl
{
    /// <summary>
    /// A fixed brush rather than a theme resource, so it stays the same in every theme; the styles
    /// below use it for text on accent-coloured backgrounds (checked mode buttons and primary
    /// buttons).
    /// </summary>
    private static readonly IBrush DarkText = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF111113));

    /// <summary>
    /// Returns a dynamic resource reference usable as a binding, so a bound property follows the
    /// resource if it is replaced at run time, for example when the theme changes.
    /// </summary>
    private static IBinding ThemeResource(string key) => new DynamicResourceExtension(key);

    /// <summary>Item templates are built after the view's own texts were set, so each item gets its texts here.</summary>
    private static Control Localized(Control item)
    {
        I18n.T.Apply(item);
        return item;
    }

    /// <summary>
    /// Adds the class and returns the same instance, so an element can be created, styled and used
    /// in one expression; the generic parameter keeps the caller's concrete type for further member
    /// access.
    /// </summary>
    private static T WithClass<T>(T element, string className) where T : StyledElement
    {
        element.Classes.Add(className);
        return element;
    }

    /// <summary>
    /// Runs the builders in order: mode bar in the Auto top row, body in the star row that takes
    /// the remaining height, footer in the Auto bottom row. The guided, expert and AI panels are
    /// all added to the same single-cell body grid, so they overlap and only the one whose mode
    /// flag is true is visible. Each builder registers its named controls into the local scope; the
    /// scope is attached to the view and completed last, because after Complete no further names
    /// can be registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        this.Bind(BackgroundProperty, ThemeResource("BgPrimary"));
        AddStyles();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        Content = root;

        var modeBar = BuildModeBar(nameScope);
        Grid.SetRow(modeBar, 0);
        root.Children.Add(modeBar);

        var body = new Grid { Margin = new Thickness(0) };
        Grid.SetRow(body, 1);
        body.Children.Add(BuildGuidedPanel(nameScope));
        body.Children.Add(BuildExpertPanel(nameScope));
        body.Children.Add(BuildAiPanel());
        root.Children.Add(body);

        var footer = BuildFooter();
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Styles are keyed by class names that the builders add through WithClass or Classes.Add; a
    /// control without the class keeps its default look.
    /// </summary>
    private void AddStyles()
    {
        // Base look of the three mode toggles; the checked state is styled separately below.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("mode"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6)),
                new Setter(TemplatedControl.BackgroundProperty, ThemeResource("BgTertiary")),
                new Setter(TemplatedControl.ForegroundProperty, ThemeResource("TextSecondary")),
                new Setter(TemplatedControl.BorderBrushProperty, ThemeResource("BorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8))
            }
        });

        // Targets the ContentPresenter inside the toggle's template rather than the toggle itself,
        // so the accent background and dark text land on the part that actually draws the checked
        // button.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("mode").Class(":checked").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, ThemeResource("AccentBrush")),
                new Setter(TextElement.ForegroundProperty, DarkText)
            }
        });

        // Used for the footer's Next and Restore buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, ThemeResource("AccentBrush")),
                new Setter(TemplatedControl.ForegroundProperty, DarkText),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 7)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)
            }
        });

        // A disabled primary button keeps its accent colours and is only dimmed, for example the
        // Restore button while CanRestore is false.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.4)
            }
        });

        // Used for Browse, Cancel, Back and the AI panel's return button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("secondary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, ThemeResource("BgTertiary")),
                new Setter(TemplatedControl.ForegroundProperty, ThemeResource("TextPrimary")),
                new Setter(TemplatedControl.BorderBrushProperty, ThemeResource("BorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8))
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("h2"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 16d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, ThemeResource("TextPrimary"))
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("caption"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, ThemeResource("TextSecondary"))
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("muted"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, ThemeResource("TextMuted")),
                new Setter(TextBlock.FontSizeProperty, 12d)
            }
        });

        // The corner radius is looked up once, when AddStyles runs, instead of bound dynamically,
        // so later changes to RadiusMd are not picked up; without a current Application the setter
        // value is null.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, ThemeResource("BgSecondary")),
                new Setter(Border.BorderBrushProperty, ThemeResource("BorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Application.Current?.FindResource("RadiusMd")),
                new Setter(Decorator.PaddingProperty, new Thickness(14))
            }
        });

        // Same look as card but with tighter padding; it only takes effect on Borders that carry
        // the snapshot class.
        Styles.Add(new Style(x => x.OfType<Border>().Class("snapshot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, ThemeResource("BgSecondary")),
                new Setter(Border.BorderBrushProperty, ThemeResource("BorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Application.Current?.FindResource("RadiusMd")),
                new Setter(Decorator.PaddingProperty, new Thickness(10))
            }
        });

        // Hover highlight for Borders with the snapshot class.
        Styles.Add(new Style(x => x.OfType<Border>().Class("snapshot").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, ThemeResource("BgHover"))
            }
        });
    }

    /// <summary>
    /// Top bar: the mode toggles on the left in the star column, the keyboard hint pushed to the
    /// right in the Auto column.
    /// </summary>
    private Control BuildModeBar(NameScope nameScope)
    {
        // Only a bottom border is drawn, separating the bar from the body.
        var bar = new Border
        {
            Padding = new Thickness(12, 10),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        bar.Bind(Border.BackgroundProperty, ThemeResource("BgSecondary"));
        bar.Bind(Border.BorderBrushProperty, ThemeResource("BorderBrush"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        bar.Child = grid;

        var modes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(modes, 0);
        // The last string argument is the default label shown with the i18n key; each button is
        // wired to its own mode-switch handler.
        modes.Children.Add(BuildModeButton(nameScope, "BtnModeGuided", "IsGuidedMode", "🧭", "i18n:restore.mode.guided", "Ghidat", ModeGuided_Click));
        modes.Children.Add(BuildModeButton(nameScope, "BtnModeExpert", "IsExpertMode", "📂", "i18n:restore.mode.expert", "Expert", ModeExpert_Click));
        modes.Children.Add(BuildModeButton(nameScope, "BtnModeAi", "IsAiMode", "✨", "i18n:restore.mode.ai", "AI", ModeAi_Click));
        grid.Children.Add(modes);

        // Only text; this builder binds no keys itself.
        var hint = WithClass(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "i18n:restore.mode.shortcut_hint",
            Text = "Ctrl+1/2/3 · Esc"
        }, "muted");
        Grid.SetColumn(hint, 1);
        grid.Children.Add(hint);

        return bar;
    }

    /// <summary>
    /// Builds one named mode toggle whose checked state mirrors a view-model mode flag.
    /// </summary>
    private static ToggleButton BuildModeButton(NameScope nameScope, string name, string modeProperty, string icon,
        string labelKey, string label, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new ToggleButton { Name = name };
        // The name must be unique within the shared scope; the three calls pass three distinct
        // names.
        nameScope.Register(name, button);
        button.Classes.Add("mode");
        // OneWay, so the view model's flag decides which toggle looks checked; the mode itself
        // changes through the click handler, not by writing IsChecked back.
        button.Bind(ToggleButton.IsCheckedProperty, new Binding(modeProperty) { Mode = BindingMode.OneWay });
        button.Click += onClick;

        // The icon and the label are separate TextBlocks, so the label can carry its own i18n key
        // in Tag while the icon stays fixed.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TextBlock { Text = icon, FontSize = 14 });
        content.Children.Add(new TextBlock { Tag = labelKey, Text = label });
        button.Content = content;

        return button;
    }

    /// <summary>
    /// Guided wizard: a heading bound to step texts, then four step views overlaid in one cell,
    /// each visible only while its IsStep flag is true.
    /// </summary>
    private Control BuildGuidedPanel(NameScope nameScope)
    {
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(16, 14, 16, 8)
        };
        // Two-way by default is not requested here; visibility just follows IsGuidedMode.
        panel.Bind(Visual.IsVisibleProperty, new Binding("IsGuidedMode"));

        // StepLabel, GuidedTitle and GuidedSubtitle come from the view model, so the heading
        // changes with the current step without rebuilding controls.
        var heading = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 12) };
        Grid.SetRow(heading, 0);
        var stepLabel = WithClass(new TextBlock(), "muted");
        stepLabel.Bind(TextBlock.TextProperty, new Binding("StepLabel"));
        heading.Children.Add(stepLabel);
        var title = WithClass(new TextBlock(), "h2");
        title.Bind(TextBlock.TextProperty, new Binding("GuidedTitle"));
        heading.Children.Add(title);
        var subtitle = WithClass(new TextBlock { TextWrapping = TextWrapping.Wrap }, "caption");
        subtitle.Bind(TextBlock.TextProperty, new Binding("GuidedSubtitle"));
        heading.Children.Add(subtitle);
        panel.Children.Add(heading);

        // All four steps are built up front and stay in the tree; moving between steps only
        // toggles their IsStep visibility flags.
        var steps = new Grid();
        Grid.SetRow(steps, 1);
        steps.Children.Add(BuildSnapshotStep());
        steps.Children.Add(BuildFilesStep(nameScope));
        steps.Children.Add(BuildDestinationStep());
        steps.Children.Add(BuildConfirmStep());
        panel.Children.Add(steps);

        return panel;
    }

    /// <summary>
    /// First step: a vertically scrolling list of snapshot tiles.
    /// </summary>
    private Control BuildSnapshotStep()
    {
        // With horizontal scrolling disabled, the list is measured to the viewport width, so tiles
        // can only scroll vertically.
        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        scroller.Bind(Visual.IsVisibleProperty, new Binding("IsStepSnapshot"));

        // The template ignores the item and scope arguments; each tile gets its data through its
        // DataContext, which the ItemsControl sets to the SnapshotVm it represents.
        var snapshots = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<SnapshotVm>((_, _) => Localized(BuildSnapshotTile()))
        };
        snapshots.Bind(ItemsControl.ItemsSourceProperty, new Binding("Snapshots"));
        scroller.Content = snapshots;

        return scroller;
    }

    /// <summary>
    /// Second step: a 220-pixel folder tree column on the left, and on the right a search box above
    /// the file list for the current folder.
    /// </summary>
    private Control BuildFilesStep(NameScope nameScope)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("220,*") };
        grid.Bind(Visual.IsVisibleProperty, new Binding("IsStepFiles"));

        var treeCard = WithClass(new Border
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 8, 0)
        }, "card");
        Grid.SetColumn(treeCard, 0);
        // The second template argument supplies each node's children, which is how the tree
        // expands into subfolders.
        treeCard.Child = new ScrollViewer
        {
            Content = BuildFolderTree(new FuncTreeDataTemplate<FolderNodeVm>((_, _) => BuildFolderHeader(), node => node.Children))
        };
        grid.Children.Add(treeCard);

        var right = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(right, 1);

        // Tag holds the i18n key and Watermark the default placeholder text.
        var search = new TextBox
        {
            Margin = new Thickness(0, 0, 0, 8),
            Tag = "i18n:restore.expert.search.placeholder",
            Watermark = "Caută în acest backup..."
        };
        Grid.SetRow(search, 0);
        // TwoWay so typing updates SearchQuery; the expert panel binds the same property, so a
        // query carries over when the mode changes.
        search.Bind(TextBox.TextProperty, new Binding("SearchQuery") { Mode = BindingMode.TwoWay });
        right.Children.Add(search);

        var filesCard = WithClass(new Border { Padding = new Thickness(0) }, "card");
        Grid.SetRow(filesCard, 1);
        // Registered under a name different from the expert list's, since both lists live in the
        // same name scope.
        filesCard.Child = BuildFilesList(nameScope, "GuidedFilesList",
            new FuncDataTemplate<FileEntryVm>((_, _) => BuildFileRow()));
        right.Children.Add(filesCard);

        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Both the guided and expert panels build their own tree from this method, bound to the same
    /// FolderTree, so they show the same folders.
    /// </summary>
    private TreeView BuildFolderTree(IDataTemplate itemTemplate)
    {
        var tree = new TreeView
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ItemTemplate = itemTemplate
        };
        tree.Bind(ItemsControl.ItemsSourceProperty, new Binding("FolderTree"));
        // Each tree instance reports selection to the same handler.
        tree.SelectionChanged += FolderTree_SelectionChanged;
        return tree;
    }

    /// <summary>
    /// Builds a named, transparent, borderless list of the current folder's files with
    /// multi-select.
    /// </summary>
    private ListBox BuildFilesList(NameScope nameScope, string name, IDataTemplate itemTemplate)
    {
        var list = new ListBox { Name = name };
        // A duplicate name in this scope would be rejected, which is why callers pass
        // GuidedFilesList and ExpertFilesList.
        nameScope.Register(name, list);
        // Both lists bind CurrentFolderFiles, so the guided and expert lists always show the same
        // files.
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("CurrentFolderFiles"));
        // Toggle together with Multiple lets a plain click add or remove a single item without
        // holding a modifier key.
        list.SelectionMode = SelectionMode.Multiple | SelectionMode.Toggle;
        // Both lists report selection changes to the same handler.
        list.SelectionChanged += FilesList_SelectionChanged;
        list.Background = Brushes.Transparent;
        list.BorderThickness = new Thickness(0);
        list.ItemTemplate = itemTemplate;
        return list;
    }

    /// <summary>
    /// Third step: where to restore, with a path, a Browse button and two options.
    /// </summary>
    private Control BuildDestinationStep()
    {
        var card = WithClass(new Border { VerticalAlignment = VerticalAlignment.Top }, "card");
        card.Bind(Visual.IsVisibleProperty, new Binding("IsStepDestination"));

        var stack = new StackPanel { Spacing = 10 };
        card.Child = stack;

        stack.Children.Add(new TextBlock
        {
            Tag = "i18n:restore.dest.label",
            Text = "Salvează în:",
            FontWeight = FontWeight.SemiBold
        });

        var pathRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The watermark is only a hint; an empty box leaves TargetPath empty.
        var path = new TextBox { Watermark = "C:\\AlriVio-Restore" };
        Grid.SetColumn(path, 0);
        path.Bind(TextBox.TextProperty, new Binding("TargetPath") { Mode = BindingMode.TwoWay });
        // When TargetEditable is false the path box, Browse and the keep-structure option are all
        // disabled; the in-place option is not bound to it and stays usable.
        path.Bind(InputElement.IsEnabledProperty, new Binding("TargetEditable"));
        pathRow.Children.Add(path);

        var browse = WithClass(new Button
        {
            Margin = new Thickness(8, 0, 0, 0),
            Tag = "i18n:restore.dest.browse",
            Content = "Răsfoiește..."
        }, "secondary");
        Grid.SetColumn(browse, 1);
        browse.Click += BrowseDestination_Click;
        browse.Bind(InputElement.IsEnabledProperty, new Binding("TargetEditable"));
        pathRow.Children.Add(browse);
        stack.Children.Add(pathRow);

        var inPlace = new CheckBox
        {
            Tag = "i18n:restore.dest.checkbox.original",
            Content = "Restaurează la locațiile originale (suprascrie)"
        };
        // TwoWay so the checkbox both writes and reflects RestoreInPlace.
        inPlace.Bind(ToggleButton.IsCheckedProperty, new Binding("RestoreInPlace") { Mode = BindingMode.TwoWay });
        stack.Children.Add(inPlace);

        var keepStructure = new CheckBox
        {
            Tag = "i18n:restore.dest.checkbox.keep_structure",
            Content = "Păstrează structura folderelor (creează subfoldere conform sursei)"
        };
        keepStructure.Bind(ToggleButton.IsCheckedProperty, new Binding("KeepStructure") { Mode = BindingMode.TwoWay });
        keepStructure.Bind(InputElement.IsEnabledProperty, new Binding("TargetEditable"));
        stack.Children.Add(keepStructure);

        return card;
    }

    /// <summary>
    /// Fourth step: a read-only summary of the choices before the restore runs.
    /// </summary>
    private Control BuildConfirmStep()
    {
        var card = WithClass(new Border { VerticalAlignment = VerticalAlignment.Top }, "card");
        card.Bind(Visual.IsVisibleProperty, new Binding("IsStepConfirm"));

        var stack = new StackPanel { Spacing = 10 };
        card.Child = stack;

        stack.Children.Add(WithClass(new TextBlock
        {
            Tag = "i18n:restore.confirm.summary",
            Text = "Rezumat"
        }, "h2"));

        // Label column fixed at 120 pixels, values take the rest; one Auto row per summary line.
        var summary = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
        };
        // The margins give 4 pixels above and below every inner row but none at the outer edges:
        // rows 0 and 1 are separated by 4 + 4 = 8 pixels, and row 0 has no top gap.
        AddSummaryRow(summary, 0, new Thickness(0, 0, 0, 4), "i18n:restore.confirm.from", "Din backup:", "SelectedSnapshotLabel", false);
        AddSummaryRow(summary, 1, new Thickness(0, 4, 0, 4), "i18n:restore.confirm.files", "Fișiere:", "SelectedSummary", false);
        AddSummaryRow(summary, 2, new Thickness(0, 4, 0, 4), "i18n:restore.confirm.target", "Destinație:", "TargetPath", true);
        AddSummaryRow(summary, 3, new Thickness(0, 4, 0, 0), "i18n:restore.confirm.mode", "Mod:", "ConfirmModeLabel", false);
        stack.Children.Add(summary);

        return card;
    }

    /// <summary>
    /// Adds a caption in column 0 and a view-model-bound value in column 1 of the given row, both
    /// with the same margin so they stay aligned.
    /// </summary>
    private static void AddSummaryRow(Grid grid, int row, Thickness margin, string labelKey, string label, string valueProperty, bool wrap)
    {
        // The caption keeps its i18n key in Tag next to the default text.
        var caption = WithClass(new TextBlock { Margin = margin, Tag = labelKey, Text = label }, "caption");
        Grid.SetRow(caption, row);
        Grid.SetColumn(caption, 0);
        grid.Children.Add(caption);

        var value = new TextBlock { Margin = margin };
        // Only the destination row passes true, so a long path wraps instead of running past the
        // card.
        if (wrap)
            value.TextWrapping = TextWrapping.Wrap;
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding(valueProperty));
        // The value uses the primary text colour while the caption class uses the secondary one,
        // which sets values apart from their labels.
        value.Bind(TextBlock.ForegroundProperty, ThemeResource("TextPrimary"));
        grid.Children.Add(value);
    }

    /// <summary>
    /// Expert mode: snapshot picker and search on top; below, the folder tree next to the file list
    /// with a footer strip for the selection summary and target path.
    /// </summary>
    private Control BuildExpertPanel(NameScope nameScope)
    {
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(16, 14, 16, 8)
        };
        panel.Bind(Visual.IsVisibleProperty, new Binding("IsExpertMode"));

        // Columns: label, 8-pixel gap, stretching picker, 8-pixel gap, 260-pixel search box.
        var top = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,8,*,8,260"),
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(top, 0);

        var snapshotLabel = WithClass(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "i18n:restore.expert.snapshot.label",
            Text = "Backup:"
        }, "caption");
        Grid.SetColumn(snapshotLabel, 0);
        top.Children.Add(snapshotLabel);

        // Unlike the guided tiles, the combo box items come from ItemTemplates.BuildSnapshotItem,
        // and each is passed through Localized.
        var snapshotPicker = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<SnapshotVm>((_, _) => Localized(ItemTemplates.BuildSnapshotItem()))
        };
        Grid.SetColumn(snapshotPicker, 2);
        snapshotPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("Snapshots"));
        // TwoWay, so picking an entry updates SelectedSnapshot and a snapshot chosen elsewhere
        // shows as selected here.
        snapshotPicker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSnapshot") { Mode = BindingMode.TwoWay });
        snapshotPicker.Bind(TemplatedControl.BackgroundProperty, ThemeResource("BgSecondary"));
        top.Children.Add(snapshotPicker);

        var search = new TextBox
        {
            Tag = "i18n:restore.expert.search.placeholder",
            Watermark = "Caută în acest backup..."
        };
        Grid.SetColumn(search, 4);
        search.Bind(TextBox.TextProperty, new Binding("SearchQuery") { Mode = BindingMode.TwoWay });
        top.Children.Add(search);
        panel.Children.Add(top);

        // The tree column is 240 pixels here against 220 in the guided files step.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("240,*") };
        Grid.SetRow(content, 1);

        var treeCard = WithClass(new Border
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 8, 0)
        }, "card");
        Grid.SetColumn(treeCard, 0);
        treeCard.Child = new ScrollViewer
        {
            Content = BuildFolderTree(new FuncTreeDataTemplate<FolderNodeVm>((_, _) => BuildFolderHeader(), node => node.Children))
        };
        content.Children.Add(treeCard);

        var filesCard = WithClass(new Border { Padding = new Thickness(0) }, "card");
        Grid.SetColumn(filesCard, 1);

        // The file list takes the star row and the summary strip the Auto row below it, so the
        // strip stays visible while the list scrolls.
        var filesGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        filesCard.Child = filesGrid;

        // Same list setup as the guided step, under its own name.
        var files = BuildFilesList(nameScope, "ExpertFilesList",
            new FuncDataTemplate<FileEntryVm>((_, _) => BuildFileRow()));
        Grid.SetRow(files, 0);
        filesGrid.Children.Add(files);

        // A top border separates the strip from the list.
        var bottom = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 10)
        };
        Grid.SetRow(bottom, 1);
        bottom.Bind(Border.BorderBrushProperty, ThemeResource("BorderBrush"));
        bottom.Bind(Border.BackgroundProperty, ThemeResource("BgPrimary"));

        var bottomGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto") };
        bottom.Child = bottomGrid;

        // Trimmed with an ellipsis because the summary shares the row with the 200-pixel path box
        // and the browse button.
        var selected = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(selected, 0);
        selected.Bind(TextBlock.TextProperty, new Binding("SelectedSummary"));
        selected.Bind(TextBlock.ForegroundProperty, ThemeResource("TextSecondary"));
        bottomGrid.Children.Add(selected);

        var saveLabel = WithClass(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "i18n:restore.dest.label",
            Margin = new Thickness(0, 0, 6, 0),
            Text = "Salvează în:"
        }, "caption");
        Grid.SetColumn(saveLabel, 1);
        bottomGrid.Children.Add(saveLabel);

        // Bound to the same TargetPath and TargetEditable as the guided destination step, so both
        // modes edit one target.
        var path = new TextBox { Width = 200 };
        Grid.SetColumn(path, 2);
        path.Bind(TextBox.TextProperty, new Binding("TargetPath") { Mode = BindingMode.TwoWay });
        path.Bind(InputElement.IsEnabledProperty, new Binding("TargetEditable"));
        bottomGrid.Children.Add(path);

        var browse = WithClass(new Button
        {
            Margin = new Thickness(6, 0, 0, 0),
            Tag = "i18n:restore.dest.browse",
            Content = "..."
        }, "secondary");
        Grid.SetColumn(browse, 3);
        browse.Click += BrowseDestination_Click;
        browse.Bind(InputElement.IsEnabledProperty, new Binding("TargetEditable"));
        bottomGrid.Children.Add(browse);

        filesGrid.Children.Add(bottom);
        content.Children.Add(filesCard);
        panel.Children.Add(content);

        return panel;
    }

    /// <summary>
    /// AI mode shows only a placeholder message and a button back to guided mode.
    /// </summary>
    private Control BuildAiPanel()
    {
        var panel = new Grid();
        panel.Bind(Visual.IsVisibleProperty, new Binding("IsAiMode"));

        // MaxWidth keeps the wrapping body text to a readable line length in a wide window.
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 14,
            MaxWidth = 420
        };
        panel.Children.Add(stack);

        stack.Children.Add(new TextBlock
        {
            FontSize = 40,
            HorizontalAlignment = HorizontalAlignment.Center,
            Text = "✨"
        });

        stack.Children.Add(WithClass(new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Tag = "i18n:restore.ai.coming_soon.title",
            Text = "AI Assistant — disponibil în curând"
        }, "h2"));

        stack.Children.Add(WithClass(new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Tag = "i18n:restore.ai.coming_soon.body",
            Text = "În curând vei putea spune AI-ului ce vrei să restaurezi în limbaj natural, iar el va găsi fișierul pentru tine. Deocamdată, folosește modul Ghidat sau Expert."
        }, "caption"));

        var back = WithClass(new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Tag = "i18n:restore.ai.back_to_guided",
            Content = "Înapoi la mod Ghidat"
        }, "secondary");
        // Reuses the guided mode-switch handler, so this button acts the same as the guided
        // toggle.
        back.Click += ModeGuided_Click;
        stack.Children.Add(back);

        return panel;
    }

    /// <summary>
    /// Bottom bar: the status message on the left, and on the right one action group per mode, each
    /// button shown only while its mode flag is true.
    /// </summary>
    private Control BuildFooter()
    {
        var footer = new Border
        {
            Padding = new Thickness(14, 10),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        footer.Bind(Border.BackgroundProperty, ThemeResource("BgSecondary"));
        footer.Bind(Border.BorderBrushProperty, ThemeResource("BorderBrush"));

        // The status column stretches and wraps, while the actions column sizes to the buttons.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        footer.Child = grid;

        var status = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(status, 0);
        status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        // The status text always uses the info colour, whatever the message.
        status.Bind(TextBlock.ForegroundProperty, ThemeResource("InfoBrush"));
        grid.Children.Add(status);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(actions, 1);

        // Each mode gets its own Cancel button so it appears first within that mode's group inside
        // the single shared StackPanel.
        actions.Children.Add(BuildCancelButton("IsGuidedMode"));

        var back = WithClass(new Button
        {
            Tag = "i18n:restore.step.back",
            Content = "← Înapoi"
        }, "secondary");
        back.Bind(Visual.IsVisibleProperty, new Binding("IsGuidedMode"));
        // Back is shown in guided mode but stays disabled while CanGoBack is false, for example on
        // the first step.
        back.Bind(InputElement.IsEnabledProperty, new Binding("CanGoBack"));
        back.Click += StepBack_Click;
        actions.Children.Add(back);

        // The button text is bound to NextLabel, so the view model can change the label per step
        // without swapping the button.
        var next = WithClass(new Button(), "primary");
        next.Bind(Visual.IsVisibleProperty, new Binding("IsGuidedMode"));
        next.Bind(ContentControl.ContentProperty, new Binding("NextLabel"));
        next.Click += StepNext_Click;
        actions.Children.Add(next);

        actions.Children.Add(BuildCancelButton("IsExpertMode"));

        // Expert mode restores directly, with no wizard steps; the button stays dimmed and
        // disabled until CanRestore is true.
        var restore = WithClass(new Button(), "primary");
        restore.Bind(Visual.IsVisibleProperty, new Binding("IsExpertMode"));
        restore.Bind(ContentControl.ContentProperty, new Binding("RestoreButtonLabel"));
        restore.Bind(InputElement.IsEnabledProperty, new Binding("CanRestore"));
        restore.Click += Restore_Click;
        actions.Children.Add(restore);

        // AI mode offers only Cancel.
        actions.Children.Add(BuildCancelButton("IsAiMode"));

        grid.Children.Add(actions);
        return footer;
    }

    /// <summary>
    /// Builds a Cancel button that is visible only while the named view-model flag is true; every
    /// instance shares the same click handler.
    /// </summary>
    private Button BuildCancelButton(string visibleWhen)
    {
        var cancel = WithClass(new Button
        {
            Tag = "i18n:restore.action.cancel",
            Content = "Anulează"
        }, "secondary");
        cancel.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        cancel.Click += Cancel_Click;
        return cancel;
    }
}
