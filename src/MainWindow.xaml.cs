/*
 * Handles grouping, pinning and deleting entries, and keeps the to-do list of the open entry
 * (_cur.Tasks) in step with the task cards embedded in the rich-text editor. Each card holds a
 * hyperlink whose URI is TaskScheme followed by the task's Guid, and TaskLinks and TaskId use that
 * URI to match cards to TaskItem objects. Entry-level handlers change _data, then call Store.Save
 * and Refresh. Task edits call Dirty instead. WireTasks runs against a freshly loaded document to
 * attach change handlers and recreate tasks for unknown cards, while SyncTasksFromDoc copies card
 * titles back and drops body tasks whose card is gone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace WorkLog;

public partial class MainWindow : Window
{
    /// <summary>
    /// Modal group picker: the combo offers the distinct non-empty group names of info entries,
    /// sorted by current culture. It returns the trimmed text, or null when cancelled or left
    /// blank, so a null result means no change.
    /// </summary>
    string AskGroup(string current)
    {
        var groups = _data.Entries.Where(x => x.Kind == "info" && x.Group != "").Select(x => x.Group)
                              .Distinct().OrderBy(g => g, StringComparer.CurrentCulture).ToList();
        var combo = new ComboBox { IsEditable = true, ItemsSource = groups, Text = current,
                                    Margin = new Thickness(12, 4, 12, 0), Padding = new Thickness(6, 5, 6, 5),
                                    ToolTip = "목록에서 고르거나 새 이름을 입력" };
        var hint = new TextBlock {
            Text = groups.Count > 0 ? "기존 그룹을 고르거나 새 그룹 이름을 직접 입력하세요."
                                    : "아직 그룹이 없습니다. 새 그룹 이름을 입력하세요.",
            Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(14, 12, 14, 0) };
        var ok = new Button { Content = "확인", IsDefault = true, Width = 72, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "취소", IsCancel = true, Width = 72 };
        var row = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12, 14, 12, 12) };
        row.Children.Add(ok); row.Children.Add(cancel);
        var win = new Window { Title = "그룹 지정", Width = 380, SizeToContent = SizeToContent.Height,
                               ResizeMode = ResizeMode.NoResize, Owner = this,
                               WindowStartupLocation = WindowStartupLocation.CenterOwner,
                               Content = new StackPanel { Children = { hint, combo, row } } };
        ok.Click += (_, _) => win.DialogResult = true;
        // The editable text box is a template part that only exists once the template is applied,
        // hence the lookup in Loaded. Selecting all lets typing replace the current group name
        // outright.
        win.Loaded += (_, _) => { combo.Focus();
            (combo.Template.FindName("PART_EditableTextBox", combo) as TextBox)?.SelectAll(); };
        return win.ShowDialog() == true && combo.Text.Trim() != "" ? combo.Text.Trim() : null;
    }

    /// <summary>
    /// Two modes. On tab 1 a tree node whose Tag is a string is a group heading and is renamed.
    /// Otherwise the selected info entry gets a group assigned.
    /// </summary>
    void SetGroup_Click(object s, RoutedEventArgs e)
    {
        // 정보 트리의 그룹 묶음 선택 → 그룹 이름 바꾸기(소속 항목 전부 갱신)
        if (Tabs.SelectedIndex == 1 && (InfoTree.SelectedItem as TreeViewItem)?.Tag is string old)
        {
            var nn = Ask("그룹 이름 바꾸기", old)?.Trim();
            if (string.IsNullOrEmpty(nn) || nn == old) return;
            // Renames the group on every entry whose Group equals the old name, so the tree
            // regroups them under the new heading.
            foreach (var x in _data.Entries.Where(x => x.Group == old)) x.Group = nn;
            // Remove returns true only if the old name was pinned, so the new name is pinned only
            // in that case.
            if (_data.PinnedGroups.Remove(old)) _data.PinnedGroups.Add(nn);   // 핀 상태도 이어서
            // Refresh(null) because the selection was a group node, not an entry.
            Store.Save(_data); Refresh(null); return;
        }
        var sel = Selected();
        if (sel == null || sel.Kind != "info") return;
        var g = AskGroup(sel.Group);
        if (g == null) return;
        sel.Group = g; Store.Save(_data); Refresh(sel);
    }

    void Ungroup_Click(object s, RoutedEventArgs e)
    {
        var sel = Selected();
        if (sel == null || sel.Kind != "info") return;
        // An empty string means ungrouped, which AskGroup and the grouping filter both rely on.
        sel.Group = ""; Store.Save(_data); Refresh(sel);
    }

    // 핀 토글 — 정보 트리의 그룹에도 적용
    void Pin_Click(object s, RoutedEventArgs e)
    {
        if (Tabs.SelectedIndex == 1 && (InfoTree.SelectedItem as TreeViewItem)?.Tag is string gname)
        {
            // Remove returning false means the group was not pinned, so it is added; each click
            // flips the state.
            if (!_data.PinnedGroups.Remove(gname)) _data.PinnedGroups.Add(gname);
            Store.Save(_data); Refresh(null); return;
        }
        var sel = Selected();
        if (sel == null) return;
        sel.Pinned = !sel.Pinned;
        Store.Save(_data); Refresh(sel);
    }

    void Delete_Click(object s, RoutedEventArgs e)
    {
        var sel = Selected();
        if (sel == null ||
            MessageBox.Show($"'{sel.Title}' 을(를) 휴지통으로 보낼까요?\n(Ctrl+P → \"휴지통에서 복구\" 로 30일 안에 되살릴 수 있습니다)",
                            "삭제", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // A soft delete: the entry is stamped and moved to Trash rather than discarded.
        sel.DeletedAt = DateTime.Now;
        _data.Trash.Add(sel);
        _data.Entries.Remove(sel);
        // Must be read before _tabs.Remove, because afterwards the editor still shows an entry
        // that is no longer open.
        bool wasCur = _cur == sel;
        _tabs.Remove(sel);
        if (wasCur) ClearEditor();
        Refresh(null); RebuildTabs(); Store.Save(_data);
        // After closing the current entry, the editor moves to the last remaining tab, if any.
        if (wasCur && _tabs.Count > 0) Show(_tabs[^1]);
    }

    void NewTask_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) AddTask();
    }

    // 할 일 추가: 편집기 맨 아래에 색 막대 카드를 붙인다
    void AddTask()
    {
        // Blank input is ignored. ColorIdx follows the task count, so the third task added gets
        // index 2 and a different bar colour from the first two.
        if (_cur == null || NewTaskBox.Text.Trim() == "") return;
        var t = new TaskItem { Text = NewTaskBox.Text.Trim(), InBody = true, ColorIdx = _cur.Tasks.Count };
        // Subscribing lets a Done toggle in the list update the card and the header.
        t.PropertyChanged += OnTaskChanged;
        _cur.Tasks.Add(t);
        NewTaskBox.Clear();

        var card = MakeCard(t);
        var doc = Editor.Document;
        var last = doc.Blocks.LastBlock;
        // With the document ending in an empty paragraph, the card goes above it and that
        // paragraph stays last. Otherwise a fresh empty paragraph is appended after the card.
        if (last is Paragraph lp && IsBlank(lp))
            doc.Blocks.InsertBefore(last, card);       // 빈 끝 줄 앞에 들어가고,
        else { doc.Blocks.Add(card); doc.Blocks.Add(new Paragraph()); }   // 글이 카드 바로 밑에 붙지 않게 빈 줄
        card.BringIntoView();
        UpdateTaskHeader(); Dirty();
    }

    void DelTask_Click(object s, RoutedEventArgs e)
    {
        if (_cur == null || TaskList.SelectedItem is not TaskItem t) return;
        // ToList snapshots the links before their tables are removed from the document. Up<Table>
        // climbs from the link to its card, and every card carrying this Guid is removed.
        foreach (var h in TaskLinks(Editor.Document).Where(h => TaskId(h) == t.Id).ToList())
        { var card = Up<Table>(h); if (card != null) card.SiblingBlocks.Remove(card); }
        _cur.Tasks.Remove(t);
        UpdateTaskHeader(); Dirty();
    }

    /// <summary>
    /// Preview runs before the RichTextBox's own key handling, so setting Handled suppresses the
    /// built-in behaviour.
    /// </summary>
    void Editor_PreviewKeyDown(object s, KeyEventArgs e)
    {
        // 링크 바로 뒤에서 누른 Enter 는 따로 처리한다
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None && EnterAfterLink())
        { e.Handled = true; return; }
        // Checked before the Control-only filter below, which would otherwise return on
        // Ctrl+Shift.
        if (e.Key == Key.V && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) { PasteRich(); e.Handled = true; return; }
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        switch (e.Key)
        {
            case Key.Q: FormatSql_Click(s, e); e.Handled = true; break;
            case Key.J: FormatJson_Click(s, e); e.Handled = true; break;
            case Key.U: ToggleCase(); e.Handled = true; break;
            case Key.Enter: RunQuery_Click(s, e); e.Handled = true; break;     // Ctrl+Enter: 커서 SQL 실행
            case Key.V:                                  // 그림만 있는 클립보드 → 그대로 이미지로 붙인다
                // Only an image-only clipboard is intercepted. Any clipboard with text falls
                // through to the editor's normal paste.
                if (Clipboard.ContainsImage() && !Clipboard.ContainsText()) { PasteImage(); e.Handled = true; }
                break;
        }
    }

    // 대상 범위를 정리해 코드로 교체
    void FormatSql_Click(object s, RoutedEventArgs e)
    {
        // If the formatter throws, ReplaceWithCode is never reached and the document is left
        // untouched.
        try { var r = Target(); if (r.IsEmpty) return; ReplaceWithCode(r, SqlFmt.Format(r.Text)); }
        catch (Exception ex) { MessageBox.Show("SQL 을 정리하지 못했습니다.\n\n" + ex.Message); }
    }
    void FormatJson_Click(object s, RoutedEventArgs e)
    {
        try { var r = Target(); if (r.IsEmpty) return; ReplaceWithCode(r, JsonFmt.Format(r.Text)); }
        catch (Exception ex) { MessageBox.Show("JSON 을 정리하지 못했습니다(JSON 형식인지 확인): " + ex.Message); }
    }

    /// <summary>
    /// Plain text prompt. It returns the trimmed text, or null on cancel or blank input.
    /// </summary>
    string Ask(string title, string def)
    {
        var box = new TextBox { Text = def, Margin = new Thickness(10) };
        var ok = new Button { Content = "확인", IsDefault = true, Width = 70,
                              Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right };
        var win = new Window { Title = title, Width = 420, Height = 130, Owner = this,
                               WindowStartupLocation = WindowStartupLocation.CenterOwner,
                               Content = new StackPanel { Children = { box, ok } } };
        ok.Click += (_, _) => win.DialogResult = true;
        win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return win.ShowDialog() == true && box.Text.Trim() != "" ? box.Text.Trim() : null;
    }

    // ---- 할 일 ---------------------------------------------------

    // 논리 트리 기준 조상 찾기
    static T Up<T>(DependencyObject d) where T : class
    { while (d != null && d is not T) d = LogicalTreeHelper.GetParent(d); return d as T; }

    /// <summary>
    /// A paragraph holding an embedded UI element, such as an image, counts as non-blank even with
    /// no text.
    /// </summary>
    static bool IsBlank(Paragraph p) =>
        !p.Inlines.OfType<InlineUIContainer>().Any() && string.IsNullOrWhiteSpace(new TextRange(p.ContentStart, p.ContentEnd).Text);

    static TableCell CellAt(TextPointer p) => Up<TableCell>(p.Parent);

    static MenuItem Mi(string header, System.Action a)
    { var m = new MenuItem { Header = header }; m.Click += (_, _) => a(); return m; }

    /// <summary>
    /// Builds a new collection of new TaskItem objects carrying the listed fields. With onlyOpen
    /// set, tasks marked Done are left out.
    /// </summary>
    static ObservableCollection<TaskItem> CopyTasks(IEnumerable<TaskItem> src, bool onlyOpen = false) =>
        new(src.Where(x => !onlyOpen || !x.Done).Select(x => new TaskItem
            { Id = x.Id, Text = x.Text, Pinned = x.Pinned, InBody = x.InBody, ColorIdx = x.ColorIdx }));

    /// <summary>
    /// The == true test also skips hyperlinks with no NavigateUri.
    /// </summary>
    static IEnumerable<Hyperlink> TaskLinks(DependencyObject o) =>
        FindLinks(o).Where(h => h.NavigateUri?.OriginalString.StartsWith(TaskScheme) == true);

    /// <summary>
    /// Strips the scheme prefix and parses the rest. A suffix that does not parse gives Guid.Empty.
    /// </summary>
    static Guid TaskId(Hyperlink h) =>
        Guid.TryParse(h.NavigateUri.OriginalString.Substring(TaskScheme.Length), out var id) ? id : Guid.Empty;

    /// <summary>
    /// The title is whatever follows the link up to the end of its paragraph, trimmed. MakeCard
    /// writes it as a leading space plus the text. It is "" if the link is not inside a paragraph.
    /// </summary>
    static string TitleOf(Hyperlink h)
    {
        var p = h.ElementEnd.Paragraph;
        return p == null ? "" : new TextRange(h.ElementEnd, p.ContentEnd).Text.Trim();
    }

    // 할 일을 편집기에 넣는 색 막대 카드 — 1열 2행 표, 왼쪽 굵은 테두리가 색 막대
    static Table MakeCard(TaskItem t)
    {
        // The same brush colours the checkbox glyph and both cell borders, so bar and glyph always
        // match.
        var brush = new SolidColorBrush(TaskItem.ColorOf(t.ColorIdx));
        var box = new Run(t.Done ? "☑" : "☐") { FontSize = 18 };
        // Clearing TextDecorations removes the usual hyperlink underline from the glyph.
        var link = new Hyperlink(box) { NavigateUri = new Uri(TaskScheme + t.Id), TextDecorations = null, Foreground = brush };
        var line = new Paragraph(link) { FontWeight = FontWeights.SemiBold, FontSize = 15 };
        line.Inlines.Add(new Run(" " + t.Text));
        if (t.Done) { line.TextDecorations = TextDecorations.Strikethrough; line.Foreground = Brushes.Gray; }

        var tbl = new Table { CellSpacing = 0, Margin = new Thickness(0, 10, 0, 10) };
        tbl.Columns.Add(new TableColumn());
        var grp = new TableRowGroup(); tbl.RowGroups.Add(grp);
        grp.Rows.Add(new TableRow { Cells = {
            new TableCell(line) { BorderBrush = brush, BorderThickness = new Thickness(4, 1, 1, 0), Padding = new Thickness(10, 6, 8, 6) } } });
        // The empty second row gives room under the title for free-form notes.
        grp.Rows.Add(new TableRow { Cells = {
            new TableCell(new Paragraph()) { BorderBrush = brush, BorderThickness = new Thickness(4, 0, 1, 1), Padding = new Thickness(10, 6, 8, 8) } } });
        return tbl;
    }

    // 불러온 본문의 카드 → 할 일 재구성(없으면 추가), 상태 표시 동기화
    void WireTasks()
    {
        // Removing before adding keeps repeated calls from attaching the handler twice.
        foreach (var t in _cur.Tasks) { t.PropertyChanged -= OnTaskChanged; t.PropertyChanged += OnTaskChanged; }
        foreach (var h in TaskLinks(Editor.Document).ToList())
        {
            var id = TaskId(h);
            var t = _cur.Tasks.FirstOrDefault(x => x.Id == id);
            if (t == null)
            {
                // A card with no matching task is rebuilt from the document: its title comes from
                // the card line, and Done is inferred from a checked glyph in the link.
                t = new TaskItem { Id = id, Text = TitleOf(h),
                    Done = new TextRange(h.ContentStart, h.ContentEnd).Text.Contains('☑'),
                    InBody = true, ColorIdx = _cur.Tasks.Count };
                t.PropertyChanged += OnTaskChanged;
                _cur.Tasks.Add(t);
            }
            // Marks tasks that have a card, which SyncTasksFromDoc later uses to decide what may
            // be dropped.
            t.InBody = true;
            h.TextDecorations = null;
            ApplyDone(t);
        }
    }

    void OnTaskChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The Contains check ignores Done changes from tasks that are not in the current entry's
        // list.
        if (e.PropertyName == "Done" && s is TaskItem t && _cur?.Tasks.Contains(t) == true)
        { ApplyDone(t); UpdateTaskHeader(); Dirty(); }
    }

    // 카드의 상태 글자(☐/☑)와 제목 취소선을 할 일 상태에 맞춘다
    void ApplyDone(TaskItem t)
    {
        foreach (var h in TaskLinks(Editor.Document).Where(h => TaskId(h) == t.Id).ToList())
        {
            // The glyph is written only when it differs, so an unchanged state does not touch the
            // document.
            if (h.Inlines.FirstInline is Run r) { var ch = t.Done ? "☑" : "☐"; if (r.Text != ch) r.Text = ch; }
            var line = h.ElementEnd.Paragraph;          // ' {제목}' 줄(문단 하나)만 바꾼다
            if (line != null)
            {
                line.TextDecorations = t.Done ? TextDecorations.Strikethrough : null;
                // ClearValue restores the inherited colour rather than forcing a fixed one.
                if (t.Done) line.Foreground = Brushes.Gray; else line.ClearValue(TextElement.ForegroundProperty);
            }
        }
    }

    // 할 일 제목 클릭 → 본문의 그 카드로 이동
    void TaskTitle_Click(object s, MouseButtonEventArgs e)
    {
        if ((s as FrameworkElement)?.DataContext is not TaskItem t) return;
        var link = TaskLinks(Editor.Document).FirstOrDefault(h => TaskId(h) == t.Id);
        if (link == null) return;
        // Deferred at Background priority so it runs after the current mouse input has been
        // processed.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
        {
            Editor.Focus();
            // Puts the caret just after the checkbox link, at the start of the title. It falls
            // back to the link end when no insertion position follows.
            Editor.CaretPosition = link.ElementEnd.GetNextInsertionPosition(LogicalDirection.Forward) ?? link.ElementEnd;
            var rect = link.ElementStart.GetCharacterRect(LogicalDirection.Forward);
            // GetCharacterRect is relative to the visible area, so adding it to the current offset
            // scrolls the card to about 20 units below the top edge, never past zero.
            Editor.ScrollToVerticalOffset(System.Math.Max(0, Editor.VerticalOffset + rect.Top - 20));
        }));
    }

    /// <summary>
    /// Only double-clicks on the text itself rename.
    /// </summary>
    void TaskList_DoubleClick(object s, MouseButtonEventArgs e)
    { if (e.OriginalSource is TextBlock) RenameTask_Click(s, e); }   // 글자 위 더블클릭만

    void TaskList_KeyDown(object s, KeyEventArgs e)
    {
        if (e.Key == Key.F2) { RenameTask_Click(s, e); e.Handled = true; return; }      // F2: 제목 수정
        // With Alt held, WPF reports Key.System and puts the arrow in SystemKey, so both are
        // checked.
        if (Keyboard.Modifiers == ModifierKeys.Alt && (e.Key == Key.Up || e.SystemKey == Key.Up))
        { MoveSelectedTask(-1); e.Handled = true; }      // Alt+↑: 목록 순서 위로
        else if (Keyboard.Modifiers == ModifierKeys.Alt && (e.Key == Key.Down || e.SystemKey == Key.Down))
        { MoveSelectedTask(+1); e.Handled = true; }      // Alt+↓: 목록 순서 아래로
    }

    void RenameTask_Click(object s, RoutedEventArgs e)
    {
        if (_cur == null || TaskList.SelectedItem is not TaskItem t) return;
        var nt = Ask("할 일 제목 수정", t.Text);
        if (nt != null && nt != t.Text) SetTaskTitle(t, nt);
    }

    // 할 일 제목 변경 → 카드의 표시 글자와 목록 모델을 함께 맞춘다
    void SetTaskTitle(TaskItem t, string name)
    {
        // Every card for this task is updated; ToList avoids enumerating while inlines change.
        foreach (var h in TaskLinks(Editor.Document).Where(h => TaskId(h) == t.Id).ToList())
        {
            if (h.Parent is Paragraph line)   // 링크가 든 줄: 링크 뒤 글자를 새 제목으로 교체
            {
                // Skips up to the link, skips the link itself, and removes everything after it on
                // that line before appending the new title.
                foreach (var x in line.Inlines.SkipWhile(x => x != h).Skip(1).ToList()) line.Inlines.Remove(x);
                line.Inlines.Add(new Run(" " + name));
            }
        }
        t.Text = name; Dirty();
    }

    void UpdateTaskHeader()
    {
        // For example, 2 of 5 tasks done shows the label followed by 2/5.
        TaskHeader.Text = _cur != null
            ? $"할 일  {_cur.Tasks.Count(t => t.Done)}/{_cur.Tasks.Count}" : "할 일";
    }

    // 본문의 카드에서 제목을 할 일에 반영 + 본문에서 지워진 할 일은 목록에서 제거
    void SyncTasksFromDoc()
    {
        // Collects the Guid of every card still present in the document.
        var seen = new HashSet<Guid>();
        foreach (var h in TaskLinks(Editor.Document).ToList())
        {
            var id = TaskId(h); seen.Add(id);
            var t = _cur.Tasks.FirstOrDefault(x => x.Id == id);
            // A blank card title never overwrites the stored text.
            if (t != null) { var nt = TitleOf(h); if (nt != "" && t.Text != nt) t.Text = nt; }
        }
        // 본문에서 지워진 할 일(카드 삭제) — 본문 할 일만 정리, 그 밖의 할 일은 유지
        foreach (var t in _cur.Tasks.Where(x => x.InBody && !seen.Contains(x.Id)).ToList())
            _cur.Tasks.Remove(t);
    }
}
