/*
 * Drives the editor's rich-text features and the sidebar: on Enter after a hyperlink it starts a
 * new paragraph outside the link, inserts web links, filters pastes to plain text by default, sets
 * font size and text colour from a lazily built palette, and appends a day's pull requests to a
 * work entry. The `_syncingFormat` flag keeps SyncFormatUi and FontSizeBox_Changed from feeding
 * each other, and `_pasteRich` lets PasteRich get past the paste filter. It also rebuilds the
 * backlink/tag strip and the collapsible sidebar with its launcher tabs, saving sidebar and
 * launcher choices through Store.Save as soon as they change.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using PoorMansTSqlFormatterRedux.Formatters;
using System.Windows.Threading;

namespace WorkLog;

public partial class MainWindow : Window
{
    /// <summary>
    /// Enter 처리: 캐럿이 링크에 붙어 있으면 링크 바로 뒤에서 문단을 나누고
    /// 캐럿을 새 문단으로 옮긴다.
    /// </summary>
    /// <returns>true이면 Enter를 여기서 처리했다.</returns>
    private bool EnterAfterLink()
    {
        TextPointer caret = Editor.CaretPosition;

        // The link is found in three tries: whatever AutoLink returns, then the nearest Hyperlink
        // enclosing the caret, then, if the caret sits at the start of its run with no text before
        // it, an element immediately before the caret that is a Hyperlink.
        Hyperlink? link = AutoLink()
            ?? Up<Hyperlink>(caret.Parent)
            ?? (caret.GetTextInRun(LogicalDirection.Backward) == ""
                ? caret.GetAdjacentElement(LogicalDirection.Backward) as Hyperlink
                : null);
        // 작업 링크(worklog-task)는 제외
        if (link == null || (link.NavigateUri?.OriginalString.StartsWith(TaskScheme) ?? false))
            return false;

        // Splitting at the link's end keeps the whole link in the first paragraph; the returned
        // pointer is the start of the new paragraph, and GetInsertionPosition moves it to a spot
        // where the caret may stand.
        TextPointer next = link.ElementEnd.InsertParagraphBreak();
        Editor.CaretPosition = next.GetInsertionPosition(LogicalDirection.Forward);
        Dirty();
        return true;
    }

    private void InsertWebLink()
    {
        Editor.Focus();
        string selected = Editor.Selection.IsEmpty ? "" : Editor.Selection.Text;
        string? url = Ask("링크 주소", selected.StartsWith("http") ? selected : "https://");
        // A cancelled prompt or an address that does not parse as an absolute URI ends here
        // without touching the document.
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return;
        // Clearing the selection first leaves the caret at the deleted range, so the new link
        // replaces the selected words.
        if (!Editor.Selection.IsEmpty)
            Editor.Selection.Text = "";
        var link = new Hyperlink(new Run(selected != "" ? selected : url), Editor.CaretPosition)
        {
            NavigateUri = uri,
            ToolTip = "클릭하면 이동"
        };
        // A trailing space run after the link gives the caret a place outside the Hyperlink, so
        // text typed next is not part of the link.
        Editor.CaretPosition = new Run(" ", link.ElementEnd).ElementEnd;
    }

    private void UpdateMeta()
    {
        // The strip is rebuilt from scratch on each call and stays empty when no entry is current.
        Meta.Children.Clear();
        if (_cur == null)
            return;

        // Backlinks are all other entries whose Links list contains the current entry's Id;
        // clicking one shows that entry.
        var backlinks = _data.Entries.Where(e => e != _cur && e.Links.Contains(_cur.Id)).ToList();
        if (backlinks.Count > 0)
        {
            Meta.Children.Add(Label("백링크"));
            foreach (var b in backlinks)
                Meta.Children.Add(Chip(b.Title, () => Show(b)));
        }
        if (_cur.Tags.Count > 0)
        {
            Meta.Children.Add(Label("태그"));
            foreach (var t in _cur.Tags)
                Meta.Children.Add(Chip("#" + t, () => Search("#" + t)));
        }
    }

    private static TextBlock Label(string t)
        => new TextBlock
        {
            Text = t,
            Foreground = Brushes.Gray,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };

    /// <summary>
    /// Builds the clickable chips used by UpdateMeta; FindResource throws if the "Tool" style
    /// cannot be found.
    /// </summary>
    private Button Chip(string text, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource("Tool"),
            Foreground = AccentBrush,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 6, 0)
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    // 기본 붙여넣기는 서식 없이 글자만 (에디터 자체 내용·이미지는 예외)
    private void Editor_Pasting(object s, DataObjectPastingEventArgs e)
    {
        // PasteRich sets this flag around its own paste, so that paste keeps its formatting.
        if (_pasteRich)
            return;
        IDataObject data = e.DataObject;
        // Data carrying a XamlPackage, such as content copied from a rich text box with its
        // images, is pasted unchanged.
        if (HasEditorImage(data))
            return;
        if (data.GetDataPresent(DataFormats.UnicodeText))
        {
            // Setting FormatToApply makes the paste use only that format, dropping all formatting;
            // Unicode text is preferred over ANSI text.
            e.FormatToApply = DataFormats.UnicodeText;
            return;
        }
        if (data.GetDataPresent(DataFormats.Text))
        {
            e.FormatToApply = DataFormats.Text;
            return;
        }
        // With no text to paste but an image on the clipboard, the default paste is cancelled and
        // PasteImage inserts it.
        if (Clipboard.ContainsImage())
        {
            e.CancelCommand();
            PasteImage();
        }
    }

    /// <summary>
    /// GetDataPresent can throw for some clipboard contents; any failure counts as no editor
    /// content, so the paste falls through to the text checks.
    /// </summary>
    private static bool HasEditorImage(IDataObject d)
    {
        try
        {
            return d.GetDataPresent(DataFormats.XamlPackage);
        }
        catch
        {
            return false;
        }
    }

    private void PasteRich()
    {
        // Editor.Paste raises the Pasting event during the call, so the flag is seen by
        // Editor_Pasting; the finally block resets it even if pasting throws.
        _pasteRich = true;
        try
        {
            Editor.Paste();
        }
        finally
        {
            _pasteRich = false;
        }
    }

    private void InitFormatBar()
    {
        // Sizes are offered as whole-number strings, the same form SyncFormatUi writes into the
        // box.
        FontSizeBox.ItemsSource = FontSizes.Select(x => x.ToString("0")).ToList();
        Editor.SelectionChanged += (_, _) => SyncFormatUi();
        // Registering the pasting handler here makes every paste into the editor pass through
        // Editor_Pasting.
        DataObject.AddPastingHandler(Editor, Editor_Pasting);
        ColorSwatch.Fill = new SolidColorBrush(_lastColor);
        SyncFormatUi();
    }

    private void SyncFormatUi()
    {
        // Setting the box's Text can select a matching item and raise SelectionChanged; while the
        // flag is set, FontSizeBox_Changed ignores that event instead of applying the size back to
        // the text.
        if (_syncingFormat)
            return;
        _syncingFormat = true;
        try
        {
            // A selection with mixed sizes does not yield a double, so the box goes blank; a
            // single size of 14.6 shows as "15".
            FontSizeBox.Text = Editor.Selection.GetPropertyValue(TextElement.FontSizeProperty) is double size
                ? Math.Round(size).ToString("0")
                : "";
        }
        finally
        {
            _syncingFormat = false;
        }
    }

    private void FontSizeBox_Changed(object s, SelectionChangedEventArgs e)
    {
        // Only a newly picked list item counts; a change that removes the selection without adding
        // an item does nothing.
        if (_syncingFormat || e.AddedItems.Count == 0)
            return;
        if (double.TryParse(e.AddedItems[0] as string, out var size))
            ApplyFontSize(size);
    }

    private void FontSizeBox_KeyDown(object s, KeyEventArgs e)
    {
        // While an IME is active, Enter arrives as ImeProcessed, so the real key is read from
        // ImeProcessedKey.
        var key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        if (key != Key.Enter)
            return;
        if (double.TryParse(FontSizeBox.Text, out var size))
            ApplyFontSize(size);
        // Enter is swallowed even when the typed size does not parse, so it never reaches other
        // handlers.
        e.Handled = true;
    }

    private void ApplyFontSize(double size)
    {
        // Sizes are forced into 6 to 200, so a typed 3 becomes 6 and 500 becomes 200.
        size = Math.Clamp(size, 6, 200);
        // Focus goes back to the editor so typing continues there after using the size box; with
        // an empty selection the size applies to text typed next at the caret.
        Editor.Focus();
        Editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
        Dirty();
    }

    // null이면 기본 색으로 되돌린다
    private void ApplyColor(Color? c)
    {
        Editor.Focus();
        // A real colour is also remembered in _lastColor and shown on the swatch, which is what
        // ColorApply_Click reapplies.
        if (c is Color color)
        {
            Editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(color));
            _lastColor = color;
            ColorSwatch.Fill = new SolidColorBrush(color);
        }
        else
        {
            ResetColor();
        }
        Dirty();
    }

    private void ResetColor()
    {
        TextSelection selection = Editor.Selection;
        // Applying the editor's own foreground covers an empty selection, where it sets the colour
        // for text typed next.
        selection.ApplyPropertyValue(TextElement.ForegroundProperty, Editor.Foreground);
        if (selection.IsEmpty)
            return;
        // For a non-empty selection, each text element in range loses its local foreground so it
        // inherits the default again instead of keeping a copy of it.
        for (var ptr = selection.Start;
             ptr != null && ptr.CompareTo(selection.End) < 0;
             ptr = ptr.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (ptr.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text
                && ptr.Parent is TextElement element)
                element.ClearValue(TextElement.ForegroundProperty);
        }
    }

    private void ColorApply_Click(object s, RoutedEventArgs e)
        => ApplyColor(_lastColor);

    private void ColorMenu_Click(object s, RoutedEventArgs e)
    {
        // The palette popup is built on the first click only and kept in _palette; later clicks
        // just toggle it.
        if (_palette == null)
        {
            var grid = new UniformGrid { Columns = 8, Margin = new Thickness(0, 0, 0, 6) };
            foreach (string hex in ColorList)
            {
                // Each entry of ColorList is parsed with ColorConverter, which throws on a string
                // it cannot read.
                var col = (Color)ColorConverter.ConvertFromString(hex);
                var swatch = new Border
                {
                    Width = 24,
                    Height = 24,
                    Margin = new Thickness(2),
                    CornerRadius = new CornerRadius(5),
                    Background = new SolidColorBrush(col),
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    ToolTip = hex
                };
                swatch.MouseLeftButtonUp += (_, _) =>
                {
                    // The popup closes before the colour is applied, as for the text buttons
                    // below.
                    _palette!.IsOpen = false;
                    ApplyColor(col);
                };
                grid.Children.Add(swatch);
            }

            var panel = new StackPanel();
            panel.Children.Add(grid);
            panel.Children.Add(Link("기본 색으로", () => ApplyColor(null)));
            panel.Children.Add(Link("직접 입력…  (#RRGGBB)", PickCustomColor));

            _palette = new Popup
            {
                PlacementTarget = ColorMenuBtn,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8),
                    Child = panel,
                    Effect = new DropShadowEffect { BlurRadius = 12, Opacity = 0.25, ShadowDepth = 3 }
                }
            };
            // While the palette is open the button takes no clicks, so a click on it only closes
            // the palette instead of reopening it.
            _palette.Opened += (_, _) => ColorMenuBtn.IsHitTestVisible = false;
            _palette.Closed += (_, _) => ColorMenuBtn.IsHitTestVisible = true;
        }
        // With StaysOpen false, a click outside closes the popup on its own, and this line opens
        // or closes it on a button click.
        _palette.IsOpen = !_palette.IsOpen;

        Button Link(string text, Action onClick)
        {
            var button = new Button
            {
                Content = text,
                Margin = new Thickness(0, 2, 0, 0),
                Padding = new Thickness(8, 4, 8, 4),
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            button.Click += (_, _) =>
            {
                // Closing first means a prompt opened by the action, such as PickCustomColor, is
                // not covered by the popup.
                _palette!.IsOpen = false;
                onClick();
            };
            return button;
        }
    }

    private void PickCustomColor()
    {
        // The prompt starts from the last colour as hex, so R=220, G=38, B=38 is shown as
        // "#DC2626".
        string? input = Ask("글자 색 (#RRGGBB)", $"#{_lastColor.R:X2}{_lastColor.G:X2}{_lastColor.B:X2}");
        if (input == null)
            return;
        try
        {
            // A missing '#' is added, so "1E40AF" becomes "#1E40AF"; input ColorConverter cannot
            // parse throws and ends in the message below.
            ApplyColor((Color)ColorConverter.ConvertFromString(input.StartsWith('#') ? input : "#" + input));
        }
        catch
        {
            MessageBox.Show("색 형식이 올바르지 않습니다. 예: #DC2626");
        }
    }

    // 그날 만든 PR을 본문과 할 일 목록에 붙인다
    private async void GitPr_Click(object s, RoutedEventArgs e)
    {
        Entry? entry = Selected();
        // Only entries of kind "work" get PR blocks; any other selection does nothing.
        if (entry == null || entry.Kind != "work")
            return;
        // The entry is opened and its state committed before the await, and opened again after it
        // if the user moved on, so the PR blocks land in that entry's document.
        if (entry != _cur)
            Open(entry);
        try
        {
            Commit();
            // The fetch is awaited, so the user may switch entries meanwhile; any exception from
            // here on ends in the message in the catch block.
            List<PullRequest> prs = await PullRequestFetcher.FetchAsync(entry.Date);
            if (prs.Count == 0)
            {
                MessageBox.Show($"{entry.Date:yyyy-MM-dd}에 만든 PR이 없습니다.");
                return;
            }

            // If another entry became current during the fetch, this entry is shown again so the
            // blocks go into its document.
            if (entry != _cur)
                Show(entry);
            FlowDocument doc = Editor.Document;
            doc.Blocks.Add(new Paragraph(new Run($"Git PR ({entry.Date:yyyy-MM-dd})"))
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold
            });
            // PRs are grouped by repository, and each group gets a bold heading and a bullet list.
            foreach (var group in prs.GroupBy(p => p.Repo))
            {
                doc.Blocks.Add(new Paragraph(new Run(group.Key))
                {
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 6, 0, 0)
                });
                var list = new List { MarkerStyle = TextMarkerStyle.Disc };
                foreach (PullRequest pr in group)
                {
                    var para = new Paragraph();
                    para.Inlines.Add(new Hyperlink(new Run($"#{pr.Number}")) { NavigateUri = new Uri(pr.Url) });
                    para.Inlines.Add(new Run(" " + pr.Title + " "));
                    para.Inlines.Add(new Run("[" + pr.Status + "]")
                    {
                        FontWeight = FontWeights.Bold,
                        Foreground = pr.Status == "Merged" ? Brushes.MediumPurple
                            : pr.Status == "Open" ? Brushes.SeaGreen
                            : Brushes.Gray
                    });
                    if (pr.Labels.Length != 0)
                        para.Inlines.Add(new Run("  " + string.Join(" ", pr.Labels.Select(l => "#" + l)))
                        {
                            Foreground = Brushes.SteelBlue
                        });
                    if (pr.Summary != "")
                    {
                        para.Inlines.Add(new LineBreak());
                        para.Inlines.Add(new Run(pr.Summary) { Foreground = Brushes.DimGray, FontSize = 12 });
                    }
                    list.ListItems.Add(new ListItem(para));

                    // Each PR also becomes a task such as "[api#42] Fix login"; an exact text
                    // match skips it, so running again adds no duplicate tasks, while the document
                    // blocks are appended again.
                    string text = $"[{group.Key}#{pr.Number}] {pr.Title}";
                    if (!entry.Tasks.Any(t => t.Text == text))
                        entry.Tasks.Add(new TaskItem
                        {
                            Text = text,
                            Done = pr.Status is "Merged" or "Closed"
                        });
                }
                doc.Blocks.Add(list);
            }
            // WireTasks runs once, after all groups and tasks have been added.
            WireTasks();
        }
        catch (Exception ex)
        {
            MessageBox.Show("gh 실행 실패 (gh auth login 했는지 확인)\n" + ex.Message);
        }
    }

    private void SideToggle_Click(object s, RoutedEventArgs e)
    {
        // The flag is changed, the layout is applied, and the data is saved right away, so the
        // state is kept across restarts.
        _data.SideCollapsed = !_data.SideCollapsed;
        ApplySide();
        Store.Save(_data);
    }

    private void ApplySide()
    {
        bool collapsed = _data.SideCollapsed;
        // Collapsed the column is 64 wide; expanded it is 290. The toggle then moves to the top,
        // centred, and shows » for expanding.
        SideCol.Width = new GridLength(collapsed ? 64 : 290);
        Tabs.Visibility = SideTitle.Visibility = SideLogo.Visibility =
            collapsed ? Visibility.Collapsed : Visibility.Visible;
        SidePanel.Margin = new Thickness(collapsed ? 8 : 12, 14, collapsed ? 8 : 12, 12);
        SideHeader.Margin = new Thickness(collapsed ? 0 : 4, 2, 0, 14);
        DockPanel.SetDock(SideToggle, collapsed ? Dock.Top : Dock.Right);
        SideToggle.HorizontalAlignment = collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        SideToggle.Content = collapsed ? "»" : "«";
        // Launchers are rebuilt only once the window is loaded or buttons already exist, because
        // tab labels switch to their short forms when collapsed.
        if (IsLoaded || LaunchPanel.Children.Count > 0)
            BuildLaunchers();
    }

    private void BuildLaunchers()
    {
        // 처음 한 번만 기본 프로그램 바로가기를 채운다
        if (!_data.LaunchersSeeded)
        {
            // The flag is set even if neither program is found, so the defaults are tried once
            // only.
            _data.LaunchersSeeded = true;
            string appsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps");
            string systemDir = Environment.SystemDirectory;
            foreach (var (name, exe) in new[] { ("그림판", "mspaint.exe"), ("캡처 도구", "SnippingTool.exe") })
            {
                // The Windows apps folder is tried before the system folder, and the first
                // existing file wins; a path already listed, compared ignoring case, is not added
                // again.
                string? path = new[] { Path.Combine(appsDir, exe), Path.Combine(systemDir, exe) }
                    .FirstOrDefault(File.Exists);
                if (path != null && !_data.Launchers.Any(l => l.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    _data.Launchers.Add(new Launcher { Name = name, Path = path, Admin = false });
            }
            Store.Save(_data);
        }

        // Any LaunchTab value other than "folder" shows the program tab.
        bool folder = _data.LaunchTab == "folder";
        bool collapsed = _data.SideCollapsed;
        Brush textBrush = TryFindResource("NavyTextBrush") as Brush ?? Brushes.LightGray;

        LaunchTabs.Children.Clear();
        foreach (var (key, label, shortLabel) in new[] { ("app", "프로그램", "앱"), ("folder", "폴더", "폴") })
        {
            bool active = (key == "folder") == folder;
            var tab = new Border
            {
                Child = new TextBlock
                {
                    Text = collapsed ? shortLabel : label,
                    FontSize = 12,
                    FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = active ? Brushes.White : textBrush
                },
                Padding = new Thickness(4, 2, 4, 3),
                Margin = new Thickness(0, 0, 8, 6),
                Cursor = Cursors.Hand,
                ToolTip = label + " 바로가기",
                BorderThickness = new Thickness(0, 0, 0, 2),
                BorderBrush = active
                    ? TryFindResource("AccentBrush") as Brush ?? Brushes.Orange
                    : Brushes.Transparent
            };
            // Clicking a tab saves the choice and rebuilds tabs and buttons as a whole.
            tab.MouseLeftButtonUp += (_, _) =>
            {
                _data.LaunchTab = key;
                Store.Save(_data);
                BuildLaunchers();
            };
            LaunchTabs.Children.Add(tab);
        }

        LaunchPanel.Children.Clear();
        // Launchers whose Kind is not "folder" all appear under the program tab.
        foreach (Launcher launcher in _data.Launchers.Where(l => (l.Kind == "folder") == folder))
            LaunchPanel.Children.Add(MakeLaunchBtn(launcher));

        // The add button always comes last, after the launchers of the active tab.
        var add = new Button
        {
            Style = (Style)TryFindResource("LaunchBtn"),
            Content = "＋",
            FontSize = 18,
            Foreground = textBrush,
            ToolTip = folder
                ? "폴더 바로가기 추가 (폴더 선택 → 이름 입력)"
                : "프로그램 바로가기 추가 (exe 선택 → 이름 입력)"
        };
        add.Click += (_, _) => AddLauncher();
        LaunchPanel.Children.Add(add);
    }
}
