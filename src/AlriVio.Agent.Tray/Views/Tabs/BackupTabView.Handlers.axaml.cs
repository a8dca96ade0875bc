/*
 * Handles the backup tab's IPC messages and builds the code-made item templates for its history
 * grid and folder card list. Each handler filters on message type, reads the payload, then posts
 * its work to the UI thread, because the view model and controls are touched there. Folder detail
 * works as a chain: a snapshot list response makes the view model choose the next job ID, a
 * manifest request is sent for it, and the manifest response goes back to the view model. The
 * templates bind to named properties on each item rather than to a known type.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using AlriVio.Agent.Common.Ipc;

namespace AlriVio.Agent.Tray.Views.Tabs
{
    /// <summary>
    /// Backup タブの code-behind。
    /// </summary>
    public partial class BackupTabView : UserControl
    {
        /// <summary>バックアップ状態メッセージを UI スレッドで VM に反映し、状態 pill を更新する。</summary>
        private void OnBackupStatusReceived(IpcMessage msg)
        {
            // The handler itself does no UI work, so it is safe to call from whatever thread
            // delivers the message; everything is queued onto the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                _vm.HandleMessage(msg);
                // Runs after HandleMessage so the pill reflects the state the message has just
                // applied.
                UpdateStatusPill();
                // A resume ends the paused state, so any pause countdown still on screen is
                // removed.
                if (msg.Type == "BACKUP_RESUMED")
                {
                    ClearPauseCountdown();
                }
                // A finished backup joins the history and becomes the last backup.
                if (msg.Type == "BACKUP_COMPLETED") RequestSnapshotsList();
            });
        }

        /// <summary>BACKUP_BROWSE_RESP を受けて参照ダイアログを開く。</summary>
        private void OnBackupBrowseReceived(IpcMessage msg)
        {
            // Any exception from type checks or payload parsing is swallowed, so a malformed
            // response simply opens no dialog.
            try
            {
                if (msg.Type != IpcMessageType.BACKUP_BROWSE_RESP) return;
                var resp = msg.GetData<BackupBrowseResponse>();
                // A missing payload or an empty JobId ends handling here, before any dialog is
                // queued.
                if (resp == null || string.IsNullOrEmpty(resp.JobId)) return;

                Dispatcher.UIThread.Post(() => OpenBrowseDialog(resp));
            }
            catch { }
        }

        /// <summary>
        /// フォルダ詳細ビューでスナップショット一覧を受け取り、
        /// 次に読むスナップショットのマニフェストを要求する。
        /// </summary>
        private void OnDrillThroughSnapshotsReceived(IpcMessage msg)
        {
            try
            {
                if (msg.Type != IpcMessageType.BACKUP_SNAPSHOTS_LIST_RESP) return;
                var resp = msg.GetData<BackupSnapshotsListResponse>();
                // This check runs before posting; the lambda reads _vm again when it executes.
                if (_vm == null) return;
                Dispatcher.UIThread.Post(() =>
                {
                    // Tested when the posted work runs, not when the message arrived. A response
                    // that lands after the user has left folder detail view is dropped.
                    if (!_vm.IsFolderDetailView) return;
                    // The view model decides what to fetch next. A null or empty result means
                    // nothing remains, which ends the request chain.
                    string next = _vm.OnSnapshotsListForDetail(resp);
                    if (string.IsNullOrEmpty(next)) return;
                    // A failed send is swallowed. No manifest request goes out, so the chain stops
                    // without an error shown.
                    try { Program.Pipe.Send(IpcMessage.Create("BACKUP_SNAPSHOT_MANIFEST_REQ", new BackupSnapshotManifestRequest { JobId = next })); } catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// フォルダ詳細ビュー向けのマニフェスト応答をそのまま VM に渡す。
        /// </summary>
        private void OnDrillThroughManifestReceived(IpcMessage msg)
        {
            try
            {
                if (msg.Type != IpcMessageType.BACKUP_SNAPSHOT_MANIFEST_RESP) return;
                var resp = msg.GetData<BackupSnapshotManifestResponse>();
                if (_vm == null) return;
                Dispatcher.UIThread.Post(() =>
                {
                    // Same late-arrival guard as the snapshot list handler; manifests reaching any
                    // other view state are ignored.
                    if (!_vm.IsFolderDetailView) return;
                    _vm.OnManifestForDetail(resp);
                });
            }
            catch { }
        }

        // ---- テンプレート ----
        /// <summary>履歴グリッドのパネル (10 列)。</summary>
        private static ITemplate<Panel?> CreateHistoryGridPanel()
        {
            // Items fill row by row. For example, 25 history entries give three rows: 10, 10 and 5
            // cells.
            return new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 10 });
        }

        /// <summary>履歴グリッドの 1 セル。</summary>
        private static IDataTemplate CreateHistoryCellTemplate()
        {
            // Both lambda arguments are unused. The bindings resolve against the cell's
            // DataContext, which is the item itself, so each slot takes 22 + 2×2 = 26 px and ten
            // columns need about 260 px.
            return new FuncDataTemplate<object>((_, _) =>
            {
                var cell = new Border
                {
                    Width = 22,
                    Height = 22,
                    Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(3),
                };
                cell.Bind(Border.BackgroundProperty, new Binding("Background"));
                cell.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
                return cell;
            });
        }

        /// <summary>フォルダカード一覧のパネル。</summary>
        private static ITemplate<Panel?> CreateFolderListPanel()
        {
            return new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 6 });
        }

        /// <summary>フォルダカード (アイコン / 名前 / 状態)。</summary>
        private IDataTemplate CreateFolderCardTemplate()
        {
            // Builds a fresh control tree for each item. It is an instance method because it needs
            // the tap handler and resource lookup from this view.
            return new FuncDataTemplate<object>((_, _) =>
            {
                var card = new Border
                {
                    Padding = new Thickness(10),
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                card.Classes.Add("card");
                // Listening for Direct and Bubble means a tap on the icon or text inside the card
                // also reaches FolderCard_Tapped.
                card.AddHandler(InputElement.TappedEvent, FolderCard_Tapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

                // Icon and status columns size to their content. The middle column takes what is
                // left, which is where the ellipsis trimming on name and subtitle applies.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                card.Child = grid;

                // アイコン
                var icon = new Border
                {
                    Width = 36,
                    Height = 36,
                    CornerRadius = new CornerRadius(10),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                Grid.SetColumn(icon, 0);
                icon.Bind(Border.BackgroundProperty, new Binding("IconBackground"));
                var glyph = new TextBlock
                {
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                glyph.Bind(TextBlock.TextProperty, new Binding("IconGlyph"));
                glyph.Bind(TextBlock.ForegroundProperty, new Binding("IconForeground"));
                icon.Child = glyph;
                grid.Children.Add(icon);

                // 名前 / サブタイトル
                var texts = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                Grid.SetColumn(texts, 1);
                var name = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                name.Classes.Add("body");
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                texts.Children.Add(name);
                var subtitle = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                subtitle.Classes.Add("caption");
                subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
                texts.Children.Add(subtitle);
                grid.Children.Add(texts);

                // 状態 / 最終保存
                var status = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                Grid.SetColumn(status, 2);
                // The resource is looked up once, when the card is created. If the lookup misses,
                // `as` yields null and the default foreground is used.
                var okText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    Foreground = this.FindResource("SuccessBrush") as IBrush,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                okText.Classes.Add("caption");
                okText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                okText.Bind(Visual.IsVisibleProperty, new Binding("IsOk"));
                status.Children.Add(okText);
                // Binds the same StatusText as okText. With IsOk and !IsOk as visibility, exactly
                // one of the pair shows, in the success or the warning brush.
                var warnText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    Foreground = this.FindResource("WarningBrush") as IBrush,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                warnText.Classes.Add("caption");
                warnText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                warnText.Bind(Visual.IsVisibleProperty, new Binding("!IsOk"));
                status.Children.Add(warnText);
                var lastSaved = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
                lastSaved.Classes.Add("caption");
                // Unlike the status brushes, this is a dynamic resource, so it follows later
                // resource changes.
                lastSaved.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                lastSaved.Bind(TextBlock.TextProperty, new Binding("LastSavedText"));
                // The line is hidden entirely when there is no last-saved value to show.
                lastSaved.Bind(Visual.IsVisibleProperty, new Binding("HasLastSaved"));
                status.Children.Add(lastSaved);
                grid.Children.Add(status);

                return card;
            });
        }
    }
}
