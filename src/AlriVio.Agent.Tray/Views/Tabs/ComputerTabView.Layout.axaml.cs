/*
 * Builds the computer tab's entire visual tree in code and installs it as the control's content.
 * Small local factory functions stamp out repeated pieces: check rows, response-level grids,
 * status tiles, patch buttons and diagnostics buttons. Every element that needs to be found later
 * goes through the local Named helper, which gives it a name and registers it in one NameScope.
 * Click handlers are attached while the buttons are built. The panel is filled top to bottom in
 * display order, with several sections starting hidden. Last of all, the scope is attached to this
 * control and completed, so lookups by name resolve against the elements created here.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace AlriVio.Agent.Tray.Views.Tabs;

public partial class ComputerTabView : UserControl
{
    /// <summary>
    /// Looks the key up in the running application's resources for the theme variant active at that
    /// moment. The result is assigned as a fixed value, so it reflects the theme in effect when the
    /// layout is built. It yields null when there is no current application, the key is not found,
    /// or the resource is not an IBrush.
    /// </summary>
    private static IBrush? ResourceBrush(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value)
            ? value as IBrush
            : null;

    /// <summary>
    /// Must run once per control instance. The local helpers all capture the same nameScope, so
    /// every element they create lands in one scope that is attached to this control only at the
    /// very end.
    /// </summary>
    private void BuildLayout()
    {
        // This scope collects every named element during construction. It is attached to the
        // control and completed only after the whole tree exists.
        var nameScope = new NameScope();

        // Generic so that it returns the same concrete type it receives. That lets callers keep
        // typed references (for example the toggle and reset buttons) and nest the call inline
        // inside collection initializers.
        T Named<T>(T element, string name) where T : StyledElement
        {
            // The Name property is set as well as the scope registration, so the element carries
            // its name even when it is inspected outside the scope.
            element.Name = name;
            // Avalonia's NameScope rejects a second registration of the same name for a different
            // element. Every name string passed to Named in this method therefore has to be
            // distinct.
            nameScope.Register(name, element);
            // Returning the element lets the call wrap a constructor expression directly inside a
            // Children or Child initializer.
            return element;
        }

        // Produces one cell of the four-way check grid: a named glyph in the success brush
        // followed by a label. Only the glyph is registered under checkName; the label is
        // identified just by its Tag and text. Callers supply margins that build the gutters:
        // columns 0 and 1 get 4 on their inner side (4 + 4 = 8 between them), and row 0 gets a
        // bottom margin of 6 to separate the rows.
        StackPanel CheckItem(int row, int column, Thickness margin, string checkName, string labelTag, string label) =>
            new StackPanel
            {
                [Grid.RowProperty] = row,
                [Grid.ColumnProperty] = column,
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = margin,
                Children =
                {
                    Named(new TextBlock
                    {
                        Text = "\u2713",
                        FontSize = 14,
                        Foreground = ResourceBrush("SuccessBrush"),
                        VerticalAlignment = VerticalAlignment.Center,
                    }, checkName),
                    new TextBlock
                    {
                        Classes = { "body" },
                        Tag = labelTag,
                        Text = label,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };

        // Builds a two-by-two grid with equal-width columns. Each row pairs a muted label in
        // column 0 with a body-styled action text in column 1. Only the two action blocks are
        // registered, under firstName and secondName, so the labels stay fixed. Called twice
        // below, it covers four severity bands across two grids.
        Grid ResponseLevels(string firstLabel, string firstName, string firstAction,
                            string secondLabel, string secondName, string secondAction) =>
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Children =
                {
                    new TextBlock { [Grid.RowProperty] = 0, [Grid.ColumnProperty] = 0, Classes = { "muted" }, Text = firstLabel },
                    Named(new TextBlock { [Grid.RowProperty] = 0, [Grid.ColumnProperty] = 1, Classes = { "body" }, Text = firstAction }, firstName),
                    new TextBlock { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 0, Classes = { "muted" }, Text = secondLabel },
                    Named(new TextBlock { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 1, Classes = { "body" }, Text = secondAction }, secondName),
                },
            };

        // Builds one bordered tile for the four-column strip. The label sits above a value block
        // that is registered under valueName and coloured from valueBrushKey. The value wraps to
        // at most two lines and is cut at a word boundary with an ellipsis after that. The column
        // index places the tile, and the margin sets its spacing from its neighbours.
        Border Tile(int column, Thickness margin, string labelTag, string label, string valueName, string valueBrushKey, string value) =>
            new Border
            {
                [Grid.ColumnProperty] = column,
                Classes = { "card" },
                Margin = margin,
                Padding = new Thickness(8, 7, 8, 7),
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Classes = { "label" }, Tag = labelTag, Text = label },
                        Named(new TextBlock
                        {
                            FontSize = 11,
                            FontWeight = FontWeight.Medium,
                            TextWrapping = TextWrapping.Wrap,
                            MaxLines = 2,
                            TextTrimming = TextTrimming.WordEllipsis,
                            Foreground = ResourceBrush(valueBrushKey),
                            Text = value,
                        }, valueName),
                    },
                },
            };

        // Builds a small fixed-height action button for the restart panel. The name registration
        // and the click subscription happen together here, so each button is findable and wired
        // before it is added to its row.
        Button PatchButton(string name, string buttonClass, string tag, string text, EventHandler<RoutedEventArgs> onClick)
        {
            // The button class comes in as a parameter, so callers choose the visual weight.
            // Below, the two defer buttons pass "secondary" and the restart button passes
            // "primary".
            var button = Named(new Button
            {
                Classes = { buttonClass },
                Tag = tag,
                Content = text,
                Height = 28,
                FontSize = 11,
            }, name);
            // The handler is attached once, at construction time. BuildLayout running a second
            // time on the same control would add a second subscription to a fresh button, not to
            // this one.
            button.Click += onClick;
            // The returned button carries no grid position. Its parent is a horizontal StackPanel,
            // which orders children by insertion.
            return button;
        }

        // Builds a wide, centred ghost button with a two-line caption for the diagnostics row. The
        // column and margin let three of these share a grid with equal widths.
        Button DiagnosticsButton(string name, int column, Thickness margin, string titleTag, string title,
                                 string subtitleTag, string subtitle, EventHandler<RoutedEventArgs> onClick)
        {
            // HorizontalAlignment Stretch makes the button fill its star-sized column, so all
            // three buttons come out the same width whatever their text.
            var button = Named(new Button
            {
                [Grid.ColumnProperty] = column,
                Classes = { "ghost" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = margin,
                Height = 44,
            }, name);
            // The handler is subscribed before the content is assigned. The order makes no
            // difference, because the content is only visual.
            button.Click += onClick;
            // The content is a plain StackPanel of two text blocks, so clicks anywhere on the
            // title or subtitle reach the button's Click event.
            button.Content = new StackPanel
            {
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        // The title has no style class and sets its weight and size directly. The
                        // subtitle below uses the muted class at a smaller size to sit beneath it.
                        Tag = titleTag,
                        Text = title,
                        FontWeight = FontWeight.SemiBold,
                        FontSize = 11,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        Tag = subtitleTag,
                        Text = subtitle,
                        FontSize = 9,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                },
            };
            // Callers place the returned button straight into a three-column grid using the column
            // index passed in.
            return button;
        }

        // Every section is stacked in this panel 12 apart. MaxWidth caps the panel at 352 even
        // when it is stretched across a wider host.
        var root = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxWidth = 352,
            Spacing = 12,
        };

        // Status card
        root.Children.Add(new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new Grid
                    {
                        // Only column 0 is filled. The indicator and status text take their
                        // natural width there, and the star column absorbs the remaining space.
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        Children =
                        {
                            new StackPanel
                            {
                                // The status indicator and the text stack sit side by side, 10
                                // apart, in the auto-sized first column.
                                [Grid.ColumnProperty] = 0,
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                Children =
                                {
                                    new Grid
                                    {
                                        // Both ellipses share this 16 by 16 cell, and the later
                                        // child draws on top. The 8 by 8 dot therefore appears
                                        // centred over the larger pulse circle. The pulse's
                                        // centre-relative origin and initial identity
                                        // ScaleTransform make any scaling applied to it grow and
                                        // shrink around that same centre.
                                        Width = 16,
                                        Height = 16,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            Named(new Ellipse
                                            {
                                                Classes = { "pulse" },
                                                Width = 16,
                                                Height = 16,
                                                Fill = ResourceBrush("SuccessBrush"),
                                                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                                                RenderTransform = new ScaleTransform(),
                                            }, "StatusPulse"),
                                            Named(new Ellipse
                                            {
                                                Width = 8,
                                                Height = 8,
                                                Fill = ResourceBrush("SuccessBrush"),
                                            }, "StatusDot"),
                                        },
                                    },
                                    new StackPanel
                                    {
                                        Spacing = 1,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            Named(new TextBlock { Classes = { "h3" }, Text = "Online" }, "StatusText"),
                                            Named(new TextBlock { Classes = { "muted" } }, "UptimeText"),
                                        },
                                    },
                                },
                            },
                        },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 16,
                        Children =
                        {
                            Named(new TextBlock { Classes = { "metric" } }, "CpuText"),
                            Named(new TextBlock { Classes = { "metric" } }, "RamText"),
                            Named(new TextBlock { Classes = { "metric" } }, "DiskText"),
                        },
                    },
                },
            },
        });

        // Ransomware guard card
        var toggleGuardDetails = Named(new Button
        {
            Classes = { "ghost" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0, 4, 0, 4),
            Tag = "i18n:sec.show_details",
            Content = "Show details ▾",
        }, "BtnToggleGuardDetails");
        // The toggle is created outside the card so that its Click handler can be attached here.
        // The same reference is then inserted in the card's child list below, between the
        // last-threat row and the hidden details panel it sits above.
        toggleGuardDetails.Click += BtnToggleGuardDetails_Click;

        // The whole card is registered as GuardCard. Inside it, the pill and its text are
        // registered separately, so the border colours and the label can be reached by name
        // independently.
        root.Children.Add(Named(new Border
        {
            Classes = { "card-strong" },
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new Grid
                    {
                        // Three columns: the auto-sized icon, a star column for the title and
                        // subtitle, and an auto-sized status pill pushed to the right edge.
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        Children =
                        {
                            new TextBlock
                            {
                                // Glyph icon at size 22. Its right margin of 10 separates it from
                                // the title column.
                                [Grid.ColumnProperty] = 0,
                                Text = "\ud83d\udee1",
                                FontSize = 22,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 10, 0),
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 2,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The title is fixed. The subtitle under it is registered
                                        // as GuardSubtitle, so it can be looked up by name.
                                        Classes = { "h2" },
                                        Tag = "i18n:sec.guard_title",
                                        Text = "Ransomware Guard",
                                    },
                                    Named(new TextBlock
                                    {
                                        Classes = { "caption" },
                                        Tag = "i18n:sec.guard_realtime",
                                        Text = "Real-time ransomware protection",
                                    }, "GuardSubtitle"),
                                },
                            },
                            Named(new Border
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "pill" },
                                Background = ResourceBrush("SuccessDimBrush"),
                                BorderBrush = ResourceBrush("SuccessBrush"),
                                VerticalAlignment = VerticalAlignment.Center,
                                Child = Named(new TextBlock
                                {
                                    FontSize = 10,
                                    FontWeight = FontWeight.SemiBold,
                                    Foreground = ResourceBrush("SuccessBrush"),
                                    Text = "ACTIVE",
                                }, "GuardStatusPillText"),
                            }, "GuardStatusPill"),
                        },
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                        RowDefinitions = new RowDefinitions("Auto,Auto"),
                        Margin = new Thickness(0, 4, 0, 0),
                        Children =
                        {
                            CheckItem(0, 0, new Thickness(0, 0, 4, 6), "CheckBehavior", "i18n:sec.check_behavior", "Behavior engine"),
                            CheckItem(0, 1, new Thickness(4, 0, 0, 6), "CheckCanary", "i18n:sec.check_canary", "Canary files"),
                            CheckItem(1, 0, new Thickness(0, 0, 4, 0), "CheckFolders", "i18n:sec.check_folders", "Monitored folders"),
                            CheckItem(1, 1, new Thickness(4, 0, 0, 0), "CheckNetwork", "i18n:sec.check_network", "Network drives"),
                        },
                    },
                    new Border
                    {
                        Height = 1,
                        Background = ResourceBrush("BorderSubtleBrush"),
                        Margin = new Thickness(0, 4, 0, 0),
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock
                            {
                                // The label text stays constant. The neighbouring value starts as
                                // "never" and is registered as LastThreatText.
                                Classes = { "muted" },
                                Tag = "i18n:sec.last_threat",
                                Text = "Last threat blocked:",
                            },
                            Named(new TextBlock
                            {
                                Classes = { "body" },
                                Tag = "i18n:sec.never_threat",
                                Text = "never",
                            }, "LastThreatText"),
                        },
                    },
                    toggleGuardDetails,
                    Named(new StackPanel
                    {
                        IsVisible = false,
                        Spacing = 8,
                        Children =
                        {
                            new Border { Height = 1, Background = ResourceBrush("BorderSubtleBrush") },
                            new TextBlock { Classes = { "label" }, Text = "RESPONSE LEVELS" },
                            ResponseLevels("Low (0-3):", "RespLowText", "alert",
                                           "Medium (4-6):", "RespMedText", "isolate"),
                            ResponseLevels("High (7-9):", "RespHighText", "quarantine",
                                           "Critical (10+):", "RespCritText", "kill + quarantine"),
                            new Border { Height = 1, Background = ResourceBrush("BorderSubtleBrush") },
                            new TextBlock { Classes = { "label" }, Text = "ENGINE HEALTH" },
                            Named(new TextBlock { Classes = { "body" }, Text = "All components healthy" }, "EngineHealthText"),
                            new TextBlock { Classes = { "label" }, Text = "CANARY STATUS" },
                            Named(new TextBlock { Classes = { "body" }, Text = "All canary files intact" }, "CanaryStatusText"),
                            new TextBlock
                            {
                                Classes = { "caption" },
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 6, 0, 0),
                                Text = "Ransomware Guard is managed by your IT provider. Contact IT to adjust settings.",
                            },
                        },
                    }, "GuardDetailsPanel"),
                },
            },
        }, "GuardCard"));

        // Status tiles
        root.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto"),
            Children =
            {
                Tile(0, new Thickness(0, 0, 3, 0), "i18n:sec.tile_security", "SECURITY", "SecurityVal", "SuccessBrush", "Protected"),
                Tile(1, new Thickness(1, 0, 1, 0), "i18n:sec.tile_updates", "UPDATES", "UpdatesVal", "SuccessBrush", "Up to date"),
                Tile(2, new Thickness(1, 0, 1, 0), "i18n:sec.tile_backup", "BACKUP", "BackupVal", "TextSecondary", "—"),
                Tile(3, new Thickness(3, 0, 0, 0), "i18n:sec.tile_remote", "REMOTE", "RemoteVal", "TextSecondary", "—"),
            },
        });

        // Reboot banner
        root.Children.Add(Named(new Border
        {
            IsVisible = false,
            Background = ResourceBrush("WarningDimBrush"),
            BorderBrush = ResourceBrush("WarningBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 9, 12, 9),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        // The warning glyph and the message share the warning brush. The whole
                        // banner is registered as RebootBanner and starts with IsVisible false.
                        Text = "\u26a0",
                        FontSize = 16,
                        Foreground = ResourceBrush("WarningBrush"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Classes = { "body" },
                        FontWeight = FontWeight.SemiBold,
                        Foreground = ResourceBrush("WarningBrush"),
                        Tag = "i18n:sec.reboot_required_banner",
                        Text = "Reboot required — please restart your computer",
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        }, "RebootBanner"));

        // Patch reboot panel
        root.Children.Add(Named(new Border
        {
            IsVisible = false,
            Background = ResourceBrush("WarningDimBrush"),
            BorderBrush = ResourceBrush("WarningBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 14, 12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        // The panel starts hidden. Inside it, the countdown line is both hidden
                        // and empty at first. Its three buttons sit right-aligned in the order
                        // Defer 4h, Defer 1h, Restart Now, each with its own Click handler.
                        Classes = { "h3" },
                        Foreground = ResourceBrush("WarningBrush"),
                        Tag = "i18n:sec.restart_required_title",
                        Text = "Restart Required",
                    },
                    new TextBlock
                    {
                        Classes = { "body" },
                        TextWrapping = TextWrapping.Wrap,
                        Tag = "i18n:sec.updates_installed_desc",
                        Text = "Updates have been installed. Your computer needs to restart to complete the installation.",
                    },
                    Named(new TextBlock
                    {
                        Classes = { "body" },
                        FontWeight = FontWeight.Medium,
                        Foreground = ResourceBrush("WarningBrush"),
                        IsVisible = false,
                    }, "PatchRebootCountdownText"),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children =
                        {
                            PatchButton("BtnPatchDefer4h", "secondary", "i18n:sec.defer_4h", "Defer 4h", BtnPatchDefer4h_Click),
                            PatchButton("BtnPatchDefer1h", "secondary", "i18n:sec.defer_1h", "Defer 1h", BtnPatchDefer1h_Click),
                            PatchButton("BtnPatchRebootNow", "primary", "i18n:sec.restart_now", "Restart Now", BtnPatchRebootNow_Click),
                        },
                    },
                },
            },
        }, "PatchRebootPanel"));

        // Divider
        root.Children.Add(new Grid
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                new Border
                {
                    // Both borders occupy the same grid cell. The 1-pixel line is centred
                    // vertically. The label border drawn after it has a BgPrimary background and
                    // horizontal padding of 14, which masks the line behind the text and leaves
                    // the line visible only on either side.
                    Height = 1,
                    Background = ResourceBrush("BorderBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new Border
                {
                    Background = ResourceBrush("BgPrimary"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Padding = new Thickness(14, 2, 14, 2),
                    Child = new TextBlock
                    {
                        Classes = { "label" },
                        Tag = "i18n:sec.divider_agent_diag",
                        Text = "AGENT & DIAGNOSTICS",
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                },
            },
        });

        // Agent info card
        root.Children.Add(new Border
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new Grid
                    {
                        // Four label and value rows. The auto-sized first column lets the widest
                        // label set the indent for all values.
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                        Children =
                        {
                            new TextBlock
                            {
                                // Each label has a right margin of 10 to separate it from its
                                // value. Rows 0 to 2 carry a bottom margin of 3 on both cells to
                                // space the rows, while row 3 uses 0.
                                [Grid.RowProperty] = 0,
                                [Grid.ColumnProperty] = 0,
                                Tag = "i18n:sec.version",
                                Classes = { "muted" },
                                Text = "Version:",
                                Margin = new Thickness(0, 0, 10, 3),
                            },
                            Named(new TextBlock
                            {
                                [Grid.RowProperty] = 0,
                                [Grid.ColumnProperty] = 1,
                                Classes = { "body" },
                                Margin = new Thickness(0, 0, 0, 3),
                            }, "AgentVersionText"),
                            new TextBlock
                            {
                                [Grid.RowProperty] = 1,
                                [Grid.ColumnProperty] = 0,
                                Tag = "i18n:sec.machine",
                                Classes = { "muted" },
                                Text = "Machine:",
                                Margin = new Thickness(0, 0, 10, 3),
                            },
                            Named(new TextBlock
                            {
                                [Grid.RowProperty] = 1,
                                [Grid.ColumnProperty] = 1,
                                Classes = { "body" },
                                Margin = new Thickness(0, 0, 0, 3),
                            }, "MachineText"),
                            new TextBlock
                            {
                                [Grid.RowProperty] = 2,
                                [Grid.ColumnProperty] = 0,
                                Tag = "i18n:sec.service",
                                Classes = { "muted" },
                                Text = "Service:",
                                Margin = new Thickness(0, 0, 10, 3),
                            },
                            Named(new TextBlock
                            {
                                [Grid.RowProperty] = 2,
                                [Grid.ColumnProperty] = 1,
                                Classes = { "body" },
                                Margin = new Thickness(0, 0, 0, 3),
                                Foreground = ResourceBrush("SuccessBrush"),
                                Text = "Running",
                            }, "ServiceStatusText"),
                            new TextBlock
                            {
                                [Grid.RowProperty] = 3,
                                [Grid.ColumnProperty] = 0,
                                Tag = "i18n:sec.enrolled",
                                Classes = { "muted" },
                                Text = "Enrolled:",
                                Margin = new Thickness(0, 0, 10, 0),
                            },
                            Named(new TextBlock
                            {
                                [Grid.RowProperty] = 3,
                                [Grid.ColumnProperty] = 1,
                                Classes = { "body" },
                                Text = "Not enrolled",
                            }, "EnrolledText"),
                        },
                    },
                },
            },
        });

        // Diagnostics
        root.Children.Add(new TextBlock
        {
            Classes = { "label" },
            Tag = "i18n:sec.diagnostics_label",
            Text = "DIAGNOSTICS",
            Margin = new Thickness(2, 4, 0, 0),
        });

        // The hint sits directly under the DIAGNOSTICS heading with the same left inset of 2 and
        // wraps to the panel width.
        root.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 0, 0, 0),
            Tag = "i18n:sec.diagnostics_hint",
            Text = "Use these when your IT team asks for them. Most of the time you won't need them.",
        });

        // Three equal star columns. The outer buttons use an inner margin of 3 and the middle one
        // uses 3 on both sides, giving 6 between each pair.
        root.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                DiagnosticsButton("BtnSysInfo", 0, new Thickness(0, 0, 3, 0),
                    "i18n:sec.sys_info", "System Info", "i18n:sec.sys_info_sub", "Copy to clipboard", BtnSysInfo_Click),
                DiagnosticsButton("BtnLogs", 1, new Thickness(3, 0, 3, 0),
                    "i18n:sec.view_logs", "View Logs", "i18n:sec.view_logs_sub", "Open log folder", BtnLogs_Click),
                DiagnosticsButton("BtnBundle", 2, new Thickness(3, 0, 0, 0),
                    "i18n:sec.bundle", "Bundle", "i18n:sec.bundle_sub", "Send to support", BtnBundle_Click),
            },
        });

        // Danger zone
        var resetEnrollment = Named(new Button
        {
            Classes = { "ghost" },
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(20, 8, 20, 8),
            Foreground = ResourceBrush("ErrorBrush"),
            Tag = "i18n:sec.reset_btn",
            Content = "Reset Enrollment…",
        }, "BtnResetEnrollment");
        // As with the guard toggle, the button is built and wired first so that it can be dropped
        // into the card's child list afterwards.
        resetEnrollment.Click += BtnResetEnrollment_Click;

        // The card starts with IsVisible false and uses the error brushes for both background and
        // border. It is inset 6 on each side, narrower than the other cards.
        root.Children.Add(new Border
        {
            Classes = { "card" },
            Margin = new Thickness(6, 8, 6, 0),
            IsVisible = false,
            Background = ResourceBrush("ErrorDimBrush"),
            BorderBrush = ResourceBrush("ErrorBrush"),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new StackPanel
                    {
                        // The heading row places the glyph and the label 6 apart, both in the
                        // error brush.
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock
                            {
                                // The same warning glyph as the reboot banner, at size 13 to suit
                                // the smaller label beside it.
                                Text = "\u26a0",
                                FontSize = 13,
                                Foreground = ResourceBrush("ErrorBrush"),
                            },
                            new TextBlock
                            {
                                Classes = { "label" },
                                Foreground = ResourceBrush("ErrorBrush"),
                                Tag = "i18n:sec.danger_zone",
                                Text = "DANGER ZONE",
                            },
                        },
                    },
                    new TextBlock
                    {
                        Classes = { "caption" },
                        TextWrapping = TextWrapping.Wrap,
                        Tag = "i18n:sec.reset_warning",
                        Text = "Resetting will disconnect this computer from your IT provider until they re-enroll it. Only do this if your IT team asks you to.",
                    },
                    resetEnrollment,
                },
            },
        });

        // Footer
        root.Children.Add(new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                Named(new TextBlock
                {
                    Classes = { "muted" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Text = "AlriVio Agent",
                }, "FooterText"),
                new TextBlock
                {
                    Classes = { "caption" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Tag = "i18n:sec.uninstall_note",
                    Text = "Uninstall: tray icon ▸ Help & Diagnostics ▸ ⚠ Uninstall AlriVio Agent (administrator approval required).",
                },
            },
        });

        // Assigning the root replaces whatever content the control held before. Everything
        // registered above is now part of this control's tree.
        Content = root;

        // The scope is attached only after the tree is complete and assigned, so name lookups
        // starting from this control resolve to the elements registered through Named.
        NameScope.SetNameScope(this, nameScope);
        // Completing the scope finishes registration. No further names are added after this point,
        // and lookups that were waiting on this scope can now resolve.
        nameScope.Complete();
    }
}
