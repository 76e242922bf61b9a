/*
 * Handles two parts of the main window: column-header selection and header copying in the query
 * result grid, and the tab strip of open entries. It also seeds a demo entry and connection, and
 * opens Markdown or text files from a dialog, by drag and drop, or from the bundled usage guide.
 * Header selection lives in _selCols, which UpperHeader clears whenever the grid regenerates its
 * columns. Tab state is the ordered _tabs list, mirrored into _data.OpenTabs and _data.PinnedTabs
 * on every RebuildTabs call. A tab drag runs in three steps: the tab's mouse-down records
 * _tabDragEntry and _tabDragStart, InitTabDrag's move handler starts the drag, and the target
 * tab's Drop handler reorders _tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace WorkLog
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Built on first use and cached in _selHeaderStyle. It is based on the theme's default
        /// header style, so a selected header keeps the normal look except for its tinted
        /// background and accent border.
        /// </summary>
        Style SelHeaderStyle => _selHeaderStyle ??= new Style(typeof(DataGridColumnHeader), TryFindResource(typeof(DataGridColumnHeader)) as Style)
        {
            Setters = { new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(255, 227, 208))),
                        new Setter(BorderBrushProperty, AccentBrush) }
        };
        void UpperHeader(DataGridAutoGeneratingColumnEventArgs e)
        {
            // Doubling underscores is WPF's access-key escape, so a name like ORDER_ID shows its
            // underscore instead of losing it.
            e.Column.Header = e.PropertyName.ToUpperInvariant().Replace("_", "__");
            // Regenerated columns are new objects, so any stored selection would refer to columns
            // that are no longer in the grid.
            _selCols.Clear();
        }

        void ResultGrid_MouseDown(object s, MouseButtonEventArgs e)
        {
            DataGridColumnHeader? hdr = null;
            // Walks up from the clicked element until it finds a column header. Visuals use the
            // visual parent; content elements such as a Run are not visuals, so they use the
            // logical parent.
            for (DependencyObject? o = e.OriginalSource as DependencyObject; o != null && hdr == null; o = o is System.Windows.Media.Visual || o is System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(o) : System.Windows.LogicalTreeHelper.GetParent(o))
                hdr = o as DataGridColumnHeader;
            if (hdr?.Column == null)
            {
                // A plain click outside any header drops the selection. A click while a modifier
                // is held keeps it.
                if (_selCols.Count > 0 && Keyboard.Modifiers == ModifierKeys.None) ClearHeaderSel();
                return;
            }
            // The check is for exactly Ctrl, so Ctrl+Shift also clears. A header click without
            // Ctrl is left unhandled so the grid treats it as usual.
            if (Keyboard.Modifiers != ModifierKeys.Control) { ClearHeaderSel(); return; }
            var c = hdr.Column;
            // Toggles the column: Remove returns false when the column was not selected, and then
            // it is added.
            if (!_selCols.Remove(c)) _selCols.Add(c);
            c.HeaderStyle = _selCols.Contains(c) ? SelHeaderStyle : null;
            e.Handled = true;
        }
        void ClearHeaderSel()
        {
            foreach (var c in _selCols) c.HeaderStyle = null;
            _selCols.Clear();
        }
        void CopyHeaders(bool all)
        {
            try
            {
                // Falls back to every column when nothing is selected. Ordering by DisplayIndex
                // follows the on-screen order: columns at display index 2 and 0 copy as the
                // index-0 name, then the index-2 name.
                var cols = (all || _selCols.Count == 0 ? ResultGrid.Columns.AsEnumerable() : _selCols).OrderBy(c => c.DisplayIndex).ToList();
                if (cols.Count == 0) return;
                // Uses SortMemberPath rather than Header, so the doubled underscores added by
                // UpperHeader never reach the clipboard.
                string text = string.Join(", ", cols.Select(c => c.SortMemberPath.ToUpperInvariant()));
                // The second argument asks the clipboard to keep the text after the application
                // exits. A busy clipboard throws, and that is reported by the catch below.
                Clipboard.SetDataObject(text, true);
                ResultInfo.Text = $"헤더명 {cols.Count}개 복사됨: {text}";
            }
            catch (Exception ex) { MessageBox.Show("복사하지 못했습니다: " + ex.Message, "헤더 복사"); }
        }
        void ResultCopyHeaders_Click(object s, RoutedEventArgs e) => CopyHeaders(false);
        void ResultCopyAllHeaders_Click(object s, RoutedEventArgs e) => CopyHeaders(true);

        //에시 일지 — 기능을 한 번에 보여주는 예시 (기존 일지는 건드리지 않음)

        // force = true: [예시]+ 버튼으로 직접 만드는 경우 (연결은 중복 무시)
        Entry? SeedSample(bool force = false)
        {
            // Without force this runs once per data file. The flag is set before anything is
            // built, so a forced call also marks the sample as seeded.
            if (!force && _data.SampleSeeded) return null;
            _data.SampleSeeded = true;
            // Matches by name prefix, so repeated forced calls never add a second sample
            // connection.
            if (!_data.Conns.Any(c => c.Name.StartsWith("예시 PostgreSQL")))
                _data.Conns.Add(new Conn { Name = "예시 PostgreSQL (localhost)", Provider = "PostgreSQL",
                    ConnectionString = "Host=localhost;Port=5432;Database=postgres;Username=postgres;Password=YOUR_PASSWORD" });

            // H builds section headings and P builds grey explanatory notes.
            Paragraph H(string t) => new Paragraph(new Run(t)) { FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) };
            Paragraph P(string t) => new Paragraph(new Run(t)) { Foreground = Brushes.DimGray };

            var fd = new FlowDocument { PagePadding = new Thickness(0), LineHeight = 22, FontFamily = new FontFamily("Segoe UI, Malgun Gothic") };
            fd.Blocks.Add(new Paragraph(new Run("이 일지는 사용 예시입니다. 마음대로 고치거나 지워도 됩니다. 사용법 전체는 Ctrl+P → \"사용 방법\" 에서 볼 수 있습니다.")) { Foreground = Brushes.DimGray });

            fd.Blocks.Add(H("1. 일반 항목"));
            var list = new List { MarkerStyle = TextMarkerStyle.Disc };
            foreach (var t in new[] { "오전: 주간 회의 및 배포 일정 확인", "오후: 주문 조회 쿼리 점검  #예시 #쿼리", "메모: # 뒤에 단어를 쓰면 태그, [[ 를 치면 다른 일지로 링크" })
                list.ListItems.Add(new ListItem(new Paragraph(new Run(t))));
            fd.Blocks.Add(list);

            fd.Blocks.Add(H("2. 표"));
            fd.Blocks.Add(P("표의 세로선 위에 마우스를 올리면 ↔ 모양이 되고, 끌면 열 너비가 바뀝니다. 우클릭하면 행/열 추가·삭제."));
            var tbl = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 4) };
            // The widths are fixed device-independent pixels, one per column of the four-column
            // rows below.
            foreach (double w in new[] { 150, 130, 110, 260 })
                tbl.Columns.Add(new TableColumn { Width = new GridLength(w) });
            var grp = new TableRowGroup();
            tbl.RowGroups.Add(grp);
            var rows = new[] { new[] { "작업", "담당", "상태", "비고" }, new[] { "쿼리 점검", "김민준", "진행 중", "주문 테이블" }, new[] { "배포 확인", "이서연", "완료", "" }, new[] { "문서 정리", "박지후", "대기", "사용법 작성" } };
            for (int ri = 0; ri < rows.Length; ri++)
            {
                var row = new TableRow();
                grp.Rows.Add(row);
                // The first row is passed as the header row to MakeCell.
                foreach (var c in rows[ri]) row.Cells.Add(MakeCell(c, ri == 0));
            }
            fd.Blocks.Add(tbl);

            fd.Blocks.Add(H("3. 이미지"));
            fd.Blocks.Add(P("Ctrl+V 로 캡처 이미지를 붙여넣거나 [그림] 버튼으로 삽입. 이미지에서 Ctrl+휠 또는 우클릭으로 크기 조절."));
            var pgp = new Paragraph();
            // The InlineUIContainer constructor inserts itself at pgp.ContentStart, so it does not
            // need to be kept in a variable.
            new InlineUIContainer(new System.Windows.Controls.Image { Source = SampleImage(), Width = 420, Stretch = Stretch.Uniform }, pgp.ContentStart);
            fd.Blocks.Add(pgp);

            fd.Blocks.Add(H("4. 쿼리 (Ctrl+Q 정리 · Ctrl+Enter 실행)"));
            fd.Blocks.Add(P("아래 상자 안에 커서를 두고 Ctrl+Enter 를 누르면 위쪽 DB 연결(예시 PostgreSQL)로 실행되어 아래 결과 표에 나옵니다."));
            // The SQL and JSON samples are stored already formatted by the same formatters that
            // the Ctrl+Q and Ctrl+J shortcuts use.
            fd.Blocks.Add(CodeBox(SqlFmt.Format("select c.name, c.city, count(*) as orders, sum(o.qty*o.price) as total from sample_orders o join sample_customers c on c.id=o.customer_id where o.status <> 'NEW' group by c.name, c.city order by total desc;")));
            fd.Blocks.Add(new Paragraph());

            fd.Blocks.Add(H("5. JSON (Ctrl+J 정리)"));
            fd.Blocks.Add(CodeBox(JsonFmt.Format("{\"order\":{\"id\":1001,\"customer\":\"김민준\",\"items\":[{\"name\":\"무선 마우스\",\"qty\":2},{\"name\":\"키보드\",\"qty\":1}],\"paid\":true}}")));
            fd.Blocks.Add(new Paragraph());

            fd.Blocks.Add(H("6. 할 일 카드"));
            fd.Blocks.Add(P("위쪽 할 일 칸에 쓰고 Enter 를 치면 아래처럼 본문에도 카드가 생기고, 체크가 서로 동기화됩니다. 카드 제목 아래 칸에는 자유롭게 적을 수 있습니다."));
            var tasks = new List<TaskItem>();
            string[] tn = { "쿼리 결과 점검", "배포 체크리스트 작성", "예시 일지 읽어보기" };
            for (int i = 0; i < tn.Length; i++)
            {
                // ColorIdx takes values 0 to 2, one per card. Only the third card starts checked.
                var t = new TaskItem { Text = tn[i], ColorIdx = i, InBody = true, Done = i == 2 };
                tasks.Add(t);
                var card = MakeCard(t);
                // Assumes MakeCard's layout: the first block of the second row's first cell is a
                // Paragraph. Any other layout makes this cast throw.
                if (i == 0) ((Paragraph)card.RowGroups[0].Rows[1].Cells[0].Blocks.FirstBlock).Inlines.Add(new Run("여기에 상세 내용을 적습니다."));
                fd.Blocks.Add(card);
            }
            fd.Blocks.Add(new Paragraph());

            var e = new Entry
            {
                Title = "예시 업무일지 — 사용 방법 따라 해보기",
                Pinned = true,
                Date = DateTime.Today,
                Body = Pack(fd),
            };
            // The same TaskItem objects go both into the cards and into the entry's task list.
            foreach (var t in tasks) e.Tasks.Add(t);
            _data.Entries.Add(e);
            // Returns the new entry but does not display it. NewSample shows it.
            return e;
        }

        // 코드로 그린 작은 이미지 (예시 전용, 데이터 파일 아님)
        static System.Windows.Media.Imaging.BitmapSource SampleImage()
        {
            // Draws a 560×240 bar chart. Bar i sits at x = 48 + i·98 with height v[i]·7. For
            // example, Thursday's value of 22 gives height 154, so the bar spans y 50 to 204 above
            // the labels at y 212.
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(26, 31, 64), Color.FromRgb(45, 53, 120), 90),
                    null, new Rect(0, 0, 560, 240), 16, 16);
                var tf = new Typeface("Segoe UI, Malgun Gothic");
                dc.DrawText(new FormattedText("주간 처리 건수", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 20, Brushes.White, 1),
                    new Point(24, 16));
                double[] v = { 12, 18, 9, 22, 15 };
                string[] lb = { "월", "화", "수", "목", "금" };
                for (int i = 0; i < v.Length; i++)
                {
                    double x = 48 + i * 98, h = v[i] * 7;
                    // Only the fourth bar (i == 3) uses the accent colour.
                    dc.DrawRoundedRectangle(i == 3 ? AccentBrush : new SolidColorBrush(Color.FromRgb(124, 140, 245)),
                        null, new Rect(x, 204 - h, 56, h), 6, 6);
                    dc.DrawText(new FormattedText(lb[i], System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 14, Brushes.White, 1), new Point(x + 20, 212));
                }
            }
            // Rendered at 96 DPI, so the bitmap is 560×240 pixels, matching the drawing.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(560, 240, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            var ms = new System.IO.MemoryStream();
            png.Save(ms); ms.Position = 0;
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            // The bitmap is re-encoded as PNG and decoded again. OnLoad reads the whole stream
            // during EndInit, so the stream is no longer needed afterwards.
            bi.BeginInit(); bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit();
            return bi;
        }

        void NewSample()
        {
            // Saves first, so the current edits are stored before the sample is added and shown.
            TrySave();
            var e = SeedSample(true);
            var keep = ConnBox.SelectedItem;
            // Resetting ItemsSource makes the box re-read _data.Conns, which may now include the
            // sample connection. The previous selection is then restored.
            ConnBox.ItemsSource = null; ConnBox.ItemsSource = _data.Conns; ConnBox.SelectedItem = keep;
            // If nothing was selected, or the old item is gone, the first connection is chosen.
            if (ConnBox.SelectedIndex < 0 && _data.Conns.Count > 0) ConnBox.SelectedIndex = 0;
            Show(e);
        }

        void OpenFile_Click(object s, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Markdown / 텍스트|*.md;*.markdown;*.txt|모든 파일|*.*" };
            if (dlg.ShowDialog() == true) FileViewer.Open(dlg.FileName, this);
        }

        void Usage_Click(object s, RoutedEventArgs e) => OpenUsage();

        /// <summary>
        /// USAGE.md is looked up next to the executable, not in the working directory.
        /// </summary>
        void OpenUsage() => FileViewer.Open(System.IO.Path.Combine(AppContext.BaseDirectory, "USAGE.md"), this);

        static bool IsViewable(string p)
        {
            // A path without an extension gives an empty string and is not viewable. The
            // comparison ignores case, so .MD matches.
            var ext = System.IO.Path.GetExtension(p).ToLowerInvariant();
            return ext == ".md" || ext == ".markdown" || ext == ".txt";
        }
        void Window_Drop(object s, DragEventArgs e)
        {
            // Only viewable files are opened and the rest are skipped. If none is viewable, the
            // drop is left unhandled.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] fs && fs.Any(IsViewable))
            {
                foreach (var p in fs.Where(IsViewable)) FileViewer.Open(p, this);
                e.Handled = true;
            }
        }
        void Window_DragOver(object s, DragEventArgs e)
        {
            // Shows the copy cursor only when at least one dropped file can be opened.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] fs && fs.Any(IsViewable))
            { e.Effects = DragDropEffects.Copy; e.Handled = true; }
        }

        bool IsPinnedTab(Entry e) => _data.PinnedTabs.Contains(e.Id);
        void NormalizeTabOrder()
        {
            // Stable partition: pinned tabs go first and each group keeps its order. For example,
            // [A, B*, C, D*] with pinned B and D becomes [B, D, A, C].
            var pinned = _tabs.Where(IsPinnedTab).ToList();
            var normal = _tabs.Where(t => !IsPinnedTab(t)).ToList();
            _tabs.Clear();
            _tabs.AddRange(pinned);
            _tabs.AddRange(normal);
        }
        void RebuildTabs()
        {
            NormalizeTabOrder();
            TabStrip.Children.Clear();
            // Persists the tab order after normalizing, then drops pin ids whose tab is no longer
            // open.
            _data.OpenTabs = _tabs.Select(t => t.Id).ToList();
            _data.PinnedTabs.RemoveAll(id => !_tabs.Any(t => t.Id == id));
            TabScroll.Visibility = _tabs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            FrameworkElement? selected = null;
            foreach (var e in _tabs)
            {
                var el = MakeTab(e);
                TabStrip.Children.Add(el);
                if (ReferenceEquals(e, _cur)) selected = el;
            }
            // Deferred to Loaded priority so the new tab has been laid out before it is scrolled
            // into view.
            if (selected != null) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => selected.BringIntoView()));
        }
        FrameworkElement MakeTab(Entry e)
        {
            bool cur = ReferenceEquals(e, _cur);
            bool pinned = IsPinnedTab(e);
            string dot = pinned ? "📌 " : "";
            string kind = e.Kind == "info" ? "ⓘ " : "";
            string title = dot + kind + (e.Title == "" ? "(제목 없음)" : e.Title);
            // Pinned tabs get a narrower title and no close button.
            var tb = new TextBlock { Text = title, MaxWidth = pinned ? 130 : 170, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, FontWeight = cur ? FontWeights.SemiBold : FontWeights.Normal, Foreground = cur ? (Brush)FindResource("InkBrush") : (Brush)FindResource("MutedBrush") };
            var contentPanel = new StackPanel { Orientation = Orientation.Horizontal, Children = { tb } };
            if (!pinned)
            {
                var close = new TextBlock { Text = "✕", FontSize = 10, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("MutedBrush"), Cursor = Cursors.Hand, ToolTip = "탭 닫기 (Ctrl+W)", Padding = new Thickness(3) };
                close.MouseEnter += (_, _) => close.Foreground = (Brush)FindResource("DangerBrush");
                close.MouseLeave += (_, _) => close.Foreground = (Brush)FindResource("MutedBrush");
                close.MouseLeftButtonDown += (_, ev) => { ev.Handled = true; }; // 닫기 버튼 클릭이 탭 전환으로 번지지 않게
                close.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; CloseTab(e); };
                contentPanel.Children.Add(close);
            }
            var b = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6, pinned ? 12 : 8, 6), Margin = new Thickness(0, 0, 4, 0), Cursor = Cursors.Hand, Background = cur ? (Brush)FindResource("CardBrush") : Brushes.Transparent, BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new Thickness(cur ? 1 : 0), ToolTip = e + (pinned ? "  (고정됨)" : ""), Child = contentPanel };
            b.AllowDrop = true;
            Brush? origBrush = b.BorderBrush;
            var origThick = b.BorderThickness;
            // The drag origin is only recorded when more than one tab exists, so a lone tab can
            // never start a drag.
            b.MouseLeftButtonDown += (_, ev) => { if (_tabs.Count > 1) { _tabDragEntry = e; _tabDragStart = ev.GetPosition(this); } };
            // A middle click or a double left click closes an unpinned tab. Any other release with
            // the left button up, a right-click included, clears the pending drag and switches to
            // the tab.
            b.MouseUp += (_, ev) => { if ((ev.ChangedButton == MouseButton.Middle || (ev.ChangedButton == MouseButton.Left && ev.ClickCount == 2)) && !pinned) { ev.Handled = true; CloseTab(e); } else if (ev.LeftButton == MouseButtonState.Released) { _tabDragEntry = null; _tabDragStart = null; Show(e); } };
            // This tunnelling handler runs before MouseLeftButtonDown above. It clears the origin
            // that the bubbling handler may then set.
            b.PreviewMouseLeftButtonDown += (_, _) => { _tabDragEntry = e; _tabDragStart = null; };
            b.DragOver += (_, ev) => { if (_tabDragEntry != null && !ev.Data.GetDataPresent(TabDragFormat)) { ev.Effects = DragDropEffects.Move; ev.Handled = true; } };
            b.DragLeave += (_, _) => { b.BorderBrush = origBrush; b.BorderThickness = origThick; };
            b.Drop += (_, ev) =>
            {
                b.BorderBrush = origBrush; b.BorderThickness = origThick;
                Entry? from = null;
                // The dragged tab is identified by the entry id carried in the drag data. If that
                // is absent, the pending _tabDragEntry is used.
                if (ev.Data.GetData(TabDragFormat) is string id)
                    from = _data.Entries.FirstOrDefault(x => x.Id.ToString() == id);
                from ??= _tabDragEntry;
                if (from != null && !ReferenceEquals(from, e))
                {
                    // Tabs cannot be dragged between the pinned and unpinned groups. Such a drop
                    // only resets the drag state.
                    if (IsPinnedTab(from) != IsPinnedTab(e))
                    {
                        _tabDragEntry = null;
                        _tabDragStart = null;
                        return;
                    }
                    int fi = _tabs.IndexOf(from), ti = _tabs.IndexOf(e);
                    if (fi >= 0 && ti >= 0)
                    {
                        _tabs.RemoveAt(fi);
                        // Adjusts for the removal so the tab lands just before its target. With
                        // [A, B, C, D], dropping A on C gives [B, A, C, D], and dropping D on B
                        // gives [A, D, B, C].
                        int dest = fi < ti ? ti - 1 : ti;
                        _tabs.Insert(dest, from);
                        _tabDragEntry = null;
                        _tabDragStart = null;
                        RebuildTabs();
                    }
                }
            };
            var menu = new ContextMenu();
            menu.Items.Add(Mi(pinned ? "탭 고정 해제" : "탭 고정", () => TogglePinTab(e)));
            menu.Items.Add(Mi("왼쪽으로 이동", () => MoveTabBy(e, -1)));
            menu.Items.Add(Mi("오른쪽으로 이동", () => MoveTabBy(e, 1)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Mi(pinned ? "고정 탭 닫기" : "탭 닫기", () => CloseTab(e, true, true)));
            menu.Items.Add(Mi("다른 탭 모두 닫기 (고정 탭 제외)", () => CloseOtherTabs(e)));
            menu.Items.Add(Mi("고정 탭 빼고 모두 닫기", CloseUnpinnedTabs));
            menu.Items.Add(Mi("모든 탭 닫기 (고정 탭 포함)", CloseAllTabs));
            b.ContextMenu = menu;
            return b;
        }

        void InitTabDrag()
        {
            // Releasing the mouse anywhere on the strip cancels a pending drag that never started.
            TabStrip.PreviewMouseLeftButtonUp += (_, _) => { _tabDragEntry = null; _tabDragStart = null; };
            TabStrip.PreviewMouseMove += (_, ev) =>
            {
                if (ev.LeftButton != MouseButtonState.Pressed || _tabDragEntry == null || _tabDragStart == null) return;
                var pt = ev.GetPosition(this);
                var origin = _tabDragStart.Value;
                // The drag only starts once the pointer moves past the system drag threshold on
                // either axis.
                if (Math.Abs(pt.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(pt.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                var src = _tabDragEntry;
                // The state is cleared before DoDragDrop, which blocks until the drop ends. The
                // strip is then rebuilt, whatever the result.
                _tabDragEntry = null;
                _tabDragStart = null;
                var data = new DataObject(TabDragFormat, src.Id.ToString());
                DragDrop.DoDragDrop(TabStrip, data, DragDropEffects.Move);
                RebuildTabs();
            };
        }
    }
}
