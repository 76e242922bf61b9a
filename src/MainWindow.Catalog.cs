/*
 * Edits the database connection list in a modal grid dialog and binds the chosen connection to the
 * current note through ConnBox. Also handles restoring and emptying the trash, restoring from
 * backups, a find bar for the rich-text editor, and copying selected result-grid cells as
 * tab-separated text. The shared _loading flag is raised around programmatic changes to ConnBox
 * and the editor, so that ConnBox_SelectionChanged does not write into _cur or mark it dirty.
 * Every change to _data here ends with Store.Save(_data).
 */
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;

namespace WorkLog;

public partial class MainWindow
{
    // ─── DB 연결 목록 관리 ─ 삭제한 연결을 쓰던 일지는 연결을 비운다 ───
    private void Conns_Click(object s, RoutedEventArgs e)
    {
        // The dialog edits a copy of _data.Conns, so nothing reaches _data until ShowDialog
        // returns and the filtered list is copied back below.
        var state = new ConnDialogState();
        state.Host = this;
        state.list = new ObservableCollection<Conn>(_data.Conns);
        state.grid = new DataGrid
        {
            ItemsSource = state.list,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Extended,
            Margin = new Thickness(8, 0, 8, 8)
        };
        state.grid.Columns.Add(new DataGridTextColumn
        {
            Header = "이름",
            Binding = new Binding("Name"),
            Width = 150
        });
        // The combo offers only these two provider strings; the Provider value a row already holds
        // is bound as the selected item.
        state.grid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "DB",
            SelectedItemBinding = new Binding("Provider"),
            ItemsSource = new[] { "PostgreSQL", "Oracle" },
            Width = 110
        });
        state.grid.Columns.Add(new DataGridTextColumn
        {
            Header = "연결 문자열 (Host=..;Database=..;Username=..;Password=.. / Data Source=host:1521/svc;User Id=..;Password=..)",
            Binding = new Binding("ConnectionString"),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });

        state.OwnerWindow = new Window
        {
            Title = "DB 연결 관리",
            Width = 960,
            Height = 360,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var add = new Button
        {
            Content = "+  연결 추가",
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 0)
        };
        var del = new Button
        {
            Content = "삭제",
            Padding = new Thickness(12, 5, 12, 5),
            ToolTip = "선택한 연결 삭제 (Delete 키)"
        };
        var hint = new TextBlock
        {
            Text = "일지마다 쓸 연결은 툴바의 연결 목록에서 고릅니다. 삭제한 연결을 쓰던 일지는 다른 연결을 다시 고르면 됩니다.",
            Foreground = Brushes.Gray,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0)
        };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
        bar.Children.Add(add);
        bar.Children.Add(del);
        bar.Children.Add(hint);

        add.Click += state.NewConn_Click;
        del.Click += state.OnDeleteClick;
        state.grid.PreviewKeyDown += state.OnGridKeyDown;

        var dock = new DockPanel();
        dock.Children.Add(bar);
        dock.Children.Add(state.grid);
        DockPanel.SetDock(bar, Dock.Top);
        state.OwnerWindow.Content = dock;
        state.OwnerWindow.ShowDialog();

        // Captured before the list is rewritten because the loop below may null _cur.ConnId. If
        // that connection was deleted, SelectConn receives an id that no longer exists and falls
        // back to the first connection.
        var before = _cur?.ConnId;
        _data.Conns.Clear();
        // Rows whose Name is empty or only spaces are dropped, so a row added and left unnamed is
        // discarded when the dialog closes.
        _data.Conns.AddRange(state.list.Where(c => c.Name.Trim() != ""));
        // The ids of the surviving connections are collected before the entry scan that follows.
        state.live = _data.Conns.Select(c => c.Id).ToHashSet();
        foreach (var x in _data.Entries.Where(state.IsConnMissing))
            x.ConnId = null;
        // Rebinding ItemsSource raises SelectionChanged; the flag keeps that from assigning a
        // connection to the current note.
        _loading = true;
        ConnBox.ItemsSource = null;
        ConnBox.ItemsSource = _data.Conns;
        _loading = false;
        SelectConn(_cur?.ConnId ?? before);
        Store.Save(_data);
    }

    /// <summary>
    /// Selects the connection with this id without counting it as a user choice. If the id is null
    /// or unknown and any connections exist, the first one is selected. ConnId is not changed,
    /// because _loading is raised.
    /// </summary>
    private void SelectConn(Guid? id)
    {
        // The previous flag value is restored, not simply cleared, so calling this inside a larger
        // _loading section does not end that section early.
        var was = _loading;
        _loading = true;
        ConnBox.SelectedItem = id == null ? null : _data.Conns.FirstOrDefault(c => c.Id == id);
        if (ConnBox.SelectedItem == null && _data.Conns.Count > 0)
            ConnBox.SelectedIndex = 0;
        _loading = was;
    }

    private void ConnBox_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // Ignores programmatic changes, the state with no open note, non-Conn items, and
        // reselecting the connection the note already uses, so Dirty only fires on a real change.
        if (_loading || _cur == null || ConnBox.SelectedItem is not Conn c || _cur.ConnId == c.Id) return;
        _cur.ConnId = c.Id;
        Dirty();
    }

    private void ResultGrid_AutoGeneratingColumn(object s, DataGridAutoGeneratingColumnEventArgs e)
    {
        UpperHeader(e);
        // 한 줄로, 긴 값은 말줄임으로 잘라 보여준다
        if (e.Column is DataGridTextColumn tc)
        {
            tc.ElementStyle = new System.Windows.Style(typeof(TextBlock))
            {
                Setters = { new Setter(VerticalAlignmentProperty, VerticalAlignment.Center),
                            new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis) }
            };
            tc.MaxWidth = 480; tc.MinWidth = 60;
        }
    }

    private void ClearEditor()
    {
        // Raised for the whole reset so that clearing the title, document and task list does not
        // trigger the edit handlers against the note being closed.
        _loading = true;
        _cur = null;
        Editor.Document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            LineHeight = 22,
            FontFamily = new FontFamily("Segoe UI, Malgun Gothic")
        };
        TitleBox.Text = "";
        TaskPanel.Visibility = Visibility.Visible;
        ApplyTaskArea();
        TaskList.ItemsSource = null;
        Meta.Children.Clear();
        UpdateTaskHeader();
        _loading = false;
    }

    private void Trash()
    {
        // The query runs against the picker's filter text and lists deleted notes newest first.
        // Choosing one moves it from Trash back to Entries with DeletedAt cleared, saves, and
        // opens it. Nothing runs when the picker returns null.
        Picker.Show(this, "휴지통  ·  고르면 복구  (30일 보관)", q =>
            from e in _data.Trash.Where(e => e.Title.Contains(q.Trim(), IgnoreCase))
                              .OrderByDescending(e => e.DeletedAt)
            select new PickItem(e.Title, $"{(e.Kind == "work" ? "업무" : "정보")}  ·  삭제 {e.DeletedAt:MM-dd HH:mm}",
                    () => { _data.Trash.Remove(e); e.DeletedAt = null; _data.Entries.Add(e); Store.Save(_data); Show(e); }), "")?.Run?.Invoke();
    }

    private void EmptyTrash()
    {
        // With an empty trash only a notice is shown, and the confirmation below is skipped.
        if (_data.Trash.Count == 0) { MessageBox.Show("휴지통이 비어 있습니다."); return; }
        if (MessageBox.Show($"휴지통의 노트 {_data.Trash.Count}개를 완전히 삭제할까요?\n되돌릴 수 없습니다.",
                "휴지통 비우기", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        _data.Trash.Clear();
        Store.Save(_data);
    }

    // ─── 백업 ───
    private void BackupRestore()
    {
        // Lists backup files whose names contain the filter text; choosing one hands the path to
        // RestoreBackup.
        Picker.Show(this, "백업에서 복원  ·  현재 데이터는 복원 전에 따로 보관됩니다", q =>
            from f in Store.Backups().Where(f => Path.GetFileName(f).Contains(q.Trim(), IgnoreCase))
            let when = Path.GetFileNameWithoutExtension(f)[(Path.GetFileNameWithoutExtension(Store.FilePath).Length + 1)..]
            select new PickItem((when is [_, _, _, _, _, _, _, _] ? $"{when[..4]}-{when[4..6]}-{when[6..]} 백업" : Path.GetFileName(f)),
                    $"{new FileInfo(f).Length / 1024:N0} KB  ·  {Path.GetFileName(f)}",
                    () => RestoreBackup(f)), "")?.Run?.Invoke();
    }

    private void RestoreBackup(string file)
    {
        Data d;
        // The backup is parsed before anything changes, so an unreadable file leaves the current
        // data untouched.
        try { d = Store.Read(file); }
        catch (Exception ex) { MessageBox.Show("이 백업을 읽지 못했습니다.\n\n" + ex.Message); return; }
        var ans = MessageBox.Show(
            $"'{Path.GetFileName(file)}' 시점({d.Entries.Count(x => x.Kind == "work")}개 일지, {d.Entries.Count(x => x.Kind == "info")}개 정보)으로 되돌립니다.\n" +
            $"지금 데이터는 복원 전에 `.prerestore` 파일로 따로 보관됩니다. 계속할까요?",
            "백업에서 복원", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ans != MessageBoxResult.Yes) return;
        _save.Stop();                               // 편집 중 내용이 복원본을 덮어쓰지 않도록
        // If the current edits cannot be saved, the restore stops before the snapshot and the data
        // swap.
        if (!TrySave()) return;
        // Snapshot runs after the save, so the preserved copy includes the latest edits.
        Store.Snapshot();
        ClearEditor();
        _tabs.Clear();
        // _data is kept and its lists are refilled in place from the backup.
        _data.Entries.Clear(); _data.Entries.AddRange(d.Entries);
        _data.Conns.Clear(); _data.Conns.AddRange(d.Conns);
        _data.Trash.Clear(); _data.Trash.AddRange(d.Trash);
        _data.PinnedGroups.Clear(); _data.PinnedGroups.AddRange(d.PinnedGroups);
        _data.SampleSeeded = true;                     // 예시 재상주·고정을 되살리지 않는다(사용자 조작으로 취급)
        _data.SamplePinned = true;
        ConnBox.ItemsSource = null; ConnBox.ItemsSource = _data.Conns;
        // _cur is null after ClearEditor, so this selection passes through
        // ConnBox_SelectionChanged without assigning anything.
        if (_data.Conns.Count > 0) ConnBox.SelectedIndex = 0;
        // 검색용 텍스트가 없는 노트는 본문을 읽어 직접 색인
        foreach (var e in _data.Entries.Where(en => en.Text == null && en.Body != ""))
        {
            // Each note gets its own throwaway FlowDocument, so the editor's document is not
            // touched while building the index.
            var flow = new System.Windows.Documents.FlowDocument();
            LoadBody(e, flow);
            Index(e, flow);
        }
        Store.Save(_data);
        Refresh(null);
        RebuildTabs();
    }

    private void OpenFind()
    {
        if (_cur == null) return;
        FindBar.Visibility = Visibility.Visible;
        // Prefills the search only with a single-line selection shorter than 80 characters;
        // otherwise the previous query stays.
        if (!Editor.Selection.IsEmpty && !Editor.Selection.Text.Contains('\n') && Editor.Selection.Text.Length < 80)
            FindBox.Text = Editor.Selection.Text;
        FindBox.Focus();
        FindBox.SelectAll();
        FindUpdateCount();
    }

    private void FindClose_Click(object s, RoutedEventArgs e)
    {
        FindBar.Visibility = Visibility.Collapsed;
        Editor.Focus();
    }

    private void FindNext_Click(object s, RoutedEventArgs e) => FindStep(true, false);

    private void FindPrev_Click(object s, RoutedEventArgs e) => FindStep(false, false);

    private void FindBox_TextChanged(object s, TextChangedEventArgs e)
    {
        FindUpdateCount();
        // Searches forward from the selection start, so typing more characters extends the current
        // match instead of jumping past it.
        FindStep(true, true);
    }

    // Enter = 다음, Shift+Enter = 이전, Esc = 닫기
    private void FindBox_KeyDown(object s, KeyEventArgs e)
    {
        // While the Korean IME is composing, Key reports ImeProcessed and the real key is in
        // ImeProcessedKey; without this, Enter and Esc would be missed.
        var key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        if (key == Key.Enter)
        {
            // Goes backward only when the modifiers are exactly Shift; Ctrl+Shift+Enter still goes
            // forward.
            FindStep(Keyboard.Modifiers != ModifierKeys.Shift, false);
            e.Handled = true;
            return;
        }
        if (key == Key.Escape)
        {
            FindClose_Click(s, e);
            e.Handled = true;
        }
    }

    private void FindStep(bool fwd, bool fromStart)
    {
        var q = FindBox.Text;
        if (q == "") return;
        var sel = Editor.Selection;
        // Searches from the selection outward, and if that finds nothing, wraps around from the
        // document start (forward) or end (backward). "없음" shows only when neither pass matches.
        var hit = FindFrom(fwd ? (fromStart ? sel.Start : sel.End) : sel.Start, q, fwd)
                  ?? FindFrom(fwd ? Editor.Document.ContentStart : Editor.Document.ContentEnd, q, fwd);
        if (hit == null) { FindInfo.Text = "없음"; return; }
        Editor.Selection.Select(hit.Start, hit.End);
        var rect = hit.Start.GetCharacterRect(LogicalDirection.Forward);
        // Scrolls only when the match is outside the viewport, placing it about a third of the way
        // down.
        if (rect.Top < 0 || rect.Bottom > Editor.ViewportHeight)
            Editor.ScrollToVerticalOffset(Editor.VerticalOffset + rect.Top - Editor.ViewportHeight / 3);
    }

    /// <summary>
    /// Walks context positions in one direction and matches case-insensitively inside a single text
    /// run. A match split across differently formatted runs is not found.
    /// </summary>
    private static TextRange? FindFrom(TextPointer from, string q, bool fwd)
    {
        var p = from;
        while (p != null)
        {
            var dir = fwd ? LogicalDirection.Forward : LogicalDirection.Backward;
            if (p.GetPointerContext(dir) == TextPointerContext.Text)
            {
                var run = p.GetTextInRun(dir);
                int i = fwd ? run.IndexOf(q, IgnoreCase) : run.LastIndexOf(q, IgnoreCase);
                if (i >= 0)
                {
                    // Going backward, the run text lies behind p, so the offset is negative. For a
                    // run "abcdef" with q "cd", i=2 gives 2-6=-4, which moves back to the 'c'.
                    var start = p.GetPositionAtOffset(fwd ? i : i - run.Length);
                    var end = start?.GetPositionAtOffset(q.Length);
                    if (start != null && end != null) return new TextRange(start, end);
                }
            }
            p = p.GetNextContextPosition(dir);
        }
        return null;
    }

    /// <summary>
    /// Counts non-overlapping matches per text run, with the same one-run limit as FindFrom. For
    /// example, "aaaa" with query "aa" counts 2.
    /// </summary>
    private void FindUpdateCount()
    {
        var q = FindBox.Text;
        if (q == "") { FindInfo.Text = ""; return; }
        int n = 0;
        for (var p = Editor.Document.ContentStart; p != null; p = p.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (p.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                int i = 0;
                while ((i = p.GetTextInRun(LogicalDirection.Forward).IndexOf(q, i, IgnoreCase)) >= 0)
                {
                    n++;
                    i += q.Length;
                }
            }
        }
        FindInfo.Text = n == 0 ? "없음" : $"{n}개";
    }

    // ─── 선택 셀 복사(TSV) ───
    // 컬럼/행은 화면 순서대로, 셀은 탭·행은 줄바꿈으로 구분 → 엑셀·스프레드시트에 그대로 붙여넣기
    private List<DataRowView> SelectedRows()
    {
        // Each selected cell contributes its row once, so the result is the distinct selected
        // rows.
        var rows = ResultGrid.SelectedCells.Select(c => c.Item).OfType<DataRowView>().Distinct().ToList();
        if (rows.Count < 2) return rows;
        // For small selections each IndexOf scan is cheap. Larger ones build a row-to-position map
        // once instead of scanning Items for every row. Rows missing from the map sort last.
        if (rows.Count < 64)
            return rows.OrderBy(r => ResultGrid.Items.IndexOf(r)).ToList();
        var idx = new Dictionary<object, int>(ResultGrid.Items.Count);
        for (int i = 0; i < ResultGrid.Items.Count; i++)
            if (ResultGrid.Items[i] is DataRowView v) idx[v] = i;
        return rows.OrderBy(r => idx.GetValueOrDefault(r, int.MaxValue)).ToList();
    }

    private void CopySelectedCells()
    {
        try
        {
            var cells = ResultGrid.SelectedCells;
            if (cells.Count == 0) return;
            // A single cell is copied as bare text, without a tab or newline.
            if (cells.Count == 1)
            {
                Clipboard.SetDataObject(CellText(cells[0]), true);
                Flash("셀 1개 복사됨");
                return;
            }
            var rows = SelectedRows();
            var cols = cells.Select(c => c.Column).Where(c => c != null).Distinct().OrderBy(c => c.DisplayIndex).ToList();
            var colAt = cols.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i);
            // Rows are looked up by instance rather than by DataRowView equality, matching the
            // exact objects that SelectedRows returned.
            var rowAt = rows.Select((r, i) => (r, i)).ToDictionary(x => (object)x.r, x => x.i, ReferenceEqualityComparer.Instance);
            // The table spans every selected row and column. A cell that was not selected stays
            // null and is written as empty, so selecting A1 and B2 yields "A1\t\n\tB2\n".
            var table = new string[rows.Count, cols.Count];
            foreach (var cell in cells)
            {
                if (cell.Column != null && cell.Item != null && rowAt.TryGetValue(cell.Item, out var ri))
                    table[ri, colAt[cell.Column]] = CellText(cell);
            }
            var sb = new StringBuilder(rows.Count * cols.Count * 12 + 64);
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < cols.Count; c++)
                {
                    if (c > 0) sb.Append('\t');
                    sb.Append(table[r, c]);
                }
                sb.Append('\n');
            }
            // Passing true asks the clipboard to keep the text after the application exits.
            Clipboard.SetDataObject(sb.ToString(), true);
            Flash($"셀 {cells.Count:N0}개 복사됨 ({rows.Count:N0}행 × {cols.Count}열)");
        }
        catch (Exception ex)
        {
            MessageBox.Show("복사하지 못했습니다: " + ex.Message, "셀 복사");
        }
    }

    private void ResultCopyCells_Click(object s, RoutedEventArgs e) => CopySelectedCells();

    private static string CellText(DataGridCellInfo c)
    {
        // Returns "" for a non-row item, a column without a SortMemberPath, or a path the row's
        // table does not contain. The path is otherwise used as the DataTable column name.
        if (c.Item is not DataRowView row
            || c.Column?.SortMemberPath is not { Length: > 0 } col
            || !row.DataView.Table.Columns.Contains(col))
            return "";
        return Cell(row[col]);
    }

    private void Flash(string msg)
    {
        // The message stays in ResultInfo until other code overwrites it; nothing here clears it.
        ResultInfo.Text = msg;
    }
}
