/*
 * Editor commands for a rich-text note window: toggling letter case, wrapping text in code boxes,
 * window shortcuts, note search, a command palette, a slash insert menu and note or web links.
 * Search, palette, slash menu and link chooser all go through Picker.Show, and the chosen
 * PickItem's Run action is invoked afterwards; a cancelled pick yields null and nothing runs. Note
 * links carry "worklog:" plus the entry Id and are resolved back to an entry by OpenLink. Typing
 * "[[", "/" at line start, or a space after an http address triggers these features from
 * Editor_PreviewTextInput.
 */
using System.Data;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Data.Sqlite;
using PoorMansTSqlFormatterRedux;
using Markdig;
using System.Text.RegularExpressions;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using System.Windows.Threading;

namespace WorkLog;

public partial class MainWindow
{
    /// <summary>
    /// Works on the selection or, with no selection, the word at the caret; if any lowercase ASCII
    /// letter is present everything goes upper, otherwise lower, so "Abc" becomes "ABC" and "ABC"
    /// becomes "abc". Text with no ASCII letters is left untouched.
    /// </summary>
    void ToggleCase()
    {
        TextRange range = Editor.Selection;
        bool hasSel = !range.IsEmpty;
        if (!hasSel)
        {
            var word = WordRangeAt(Editor.CaretPosition);
            if (word == null) return;
            range = word;
        }
        string text = range.Text!;
        if (!text.Any(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z')) return;
        bool upper = text.Any(c => c is >= 'a' and <= 'z');
        // Symbol offsets from the document start are kept so the selection can be rebuilt
        // afterwards; per-character case mapping keeps each segment's length, so the offsets still
        // point at the same text.
        int sStart = Editor.Document.ContentStart.GetOffsetToPosition(range.Start), sEnd = Editor.Document.ContentStart.GetOffsetToPosition(range.End);
        // 바꾸기 전에 구간을 적어 뒀다가, 문서 구조(표·목록 등)를 건드리지 않고 뒤에서부터 바꾼다
        var segs = new List<(TextPointer S, TextPointer E, string T)>();
        // Only text runs are collected; element boundaries such as paragraph or cell edges are
        // skipped, and the first run starts wherever range.Start sits inside it.
        for (var p = range.Start; p != null && p.CompareTo(range.End) < 0; p = p.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (p.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) continue;
            string t = p.GetTextInRun(LogicalDirection.Forward);
            var end = p.GetPositionAtOffset(t.Length);
            if (end == null) continue;
            // A run reaching past the range end is clipped: for run "hello world" with the range
            // ending five symbols in, only "hello" is kept.
            if (end.CompareTo(range.End) > 0) { t = t[..Math.Max(0, p.GetOffsetToPosition(range.End))]; end = range.End; }
            if (t.Length > 0) segs.Add((p, end, t));
        }
        // Grouping the segment replacements in one change block lets them be undone as a single
        // step.
        Editor.BeginChange();
        try
        {
            for (int i = segs.Count - 1; i >= 0; i--)
            {
                var (s, e, t) = segs[i];
                string nt = new string(t.Select(c => ChangeCase(c, upper)).ToArray());
                // Unchanged segments are not rewritten, avoiding needless edits to the document.
                if (nt != t) new TextRange(s, e).Text = nt;
            }
        }
        finally { Editor.EndChange(); }
        // Only an explicit selection is restored; when a caret word was used, nothing is
        // reselected.
        if (hasSel)
        {
            var a = Editor.Document.ContentStart.GetPositionAtOffset(sStart);
            var b = Editor.Document.ContentStart.GetPositionAtOffset(sEnd);
            if (a != null && b != null) Editor.Selection.Select(a, b);
        }
        Dirty();
    }

    /// <summary>
    /// Returns the selection if any, otherwise the run of consecutive non-blank paragraphs around
    /// the caret; the walk also stops at any neighbour that is not a Paragraph, such as a table or
    /// list. With the caret outside a paragraph the empty selection is returned.
    /// </summary>
    TextRange Target()
    {
        if (!Editor.Selection.IsEmpty) return Editor.Selection;
        var p = Editor.CaretPosition.Paragraph;
        if (p == null) return Editor.Selection;
        // 빈 줄로 구분된 단락 묶음 전체가 대상
        Block first = p, last = p;
        while (first.PreviousBlock is Paragraph pp && !IsBlank(pp)) first = pp;
        while (last.NextBlock is Paragraph np && !IsBlank(np)) last = np;
        return new TextRange(first.ContentStart, last.ContentEnd);
    }

    /// <summary>
    /// CR characters are dropped and each LF-separated line becomes its own Run joined by
    /// LineBreak, so "a\r\nb" gives Run "a", LineBreak, Run "b". The Consolas font set here is what
    /// IsCodeBox checks for.
    /// </summary>
    static Paragraph CodePara(string text)
    {
        var p = new Paragraph { FontFamily = new FontFamily("Consolas"), FontSize = 13, LineHeight = 18 };
        var lines = text.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        { if (i > 0) p.Inlines.Add(new LineBreak()); p.Inlines.Add(new Run(lines[i])); }
        return p;
    }

    /// <summary>
    /// Builds a one-column, one-row table around a single CodePara, which is exactly the shape
    /// IsCodeBox recognises.
    /// </summary>
    static Table CodeBox(string text)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 4) };
        t.Columns.Add(new TableColumn());
        var g = new TableRowGroup();
        t.RowGroups.Add(g);
        g.Rows.Add(new TableRow { Cells = { new TableCell(CodePara(text))
        { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(10, 8, 10, 8) } } });
        return t;
    }

    // 1칸짜리 회색 테두리 표 = 코드 박스 (Consolas 글꼴로 식별)
    static bool IsCodeBox(TableCell c)
    {
        // All conditions must hold: a single column, a single row group with one row, and a first
        // block in the cell that is a Consolas paragraph.
        var t = Up<Table>(c);
        return t != null && t.Columns.Count == 1 && t.RowGroups.Count == 1 && t.RowGroups[0].Rows.Count == 1
            && c.Blocks.FirstBlock is Paragraph p && p.FontFamily.Source == "Consolas";
    }

    // 선택/커서 위치의 단락을 코드 박스로 감싼다
    void ReplaceWithCode(TextRange r, string text)
    {
        // When the range starts inside an existing code box, only that box's contents are replaced
        // instead of nesting a new box.
        var cell = CellAt(r.Start);
        if (cell != null && IsCodeBox(cell))
        {
            cell.Blocks.Clear();
            cell.Blocks.Add(CodePara(text));
            Dirty();
            return;
        }
        // The paragraph is captured before the text is cleared, because clearing can merge or
        // detach it.
        var p = r.Start.Paragraph;
        r.Text = "";
        // Prefers the paragraph at the start after clearing, falls back to the earlier one, and
        // uses neither if it is no longer attached to a block collection.
        var old = r.Start.Paragraph is { SiblingBlocks: not null } np ? np : p is { SiblingBlocks: not null } ? p : null;
        var t = CodeBox(text);
        // The box goes after the host paragraph, and a host left blank is removed so the box takes
        // its place.
        if (old != null) { old.SiblingBlocks!.InsertAfter(old, t); if (IsBlank(old)) old.SiblingBlocks!.Remove(old); }
        else Editor.Document.Blocks.Add(t);
        // A trailing paragraph is added when the box ends its collection so the caret has
        // somewhere to land after it.
        if (t.NextBlock == null) t.SiblingBlocks!.Add(new Paragraph());
        Editor.Focus();
        Editor.CaretPosition = t.NextBlock!.ContentStart;
        Dirty();
    }

    /// <summary>
    /// Handled on the preview pass so these shortcuts act before the editor consumes the keys.
    /// Ctrl+Shift+PgUp/PgDn is checked first because the later exact-Control test would reject the
    /// Shift modifier.
    /// </summary>
    void Window_PreviewKeyDown(object s, KeyEventArgs e)
    {
        if ((e.Key is Key.PageUp or Key.PageDown) && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && _cur != null)
        { MoveTabBy(_cur, e.Key == Key.PageUp ? -1 : 1); e.Handled = true; return; }
        if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        { CycleTab((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1); e.Handled = true; return; }
        // The remaining shortcuts need Control alone; Ctrl+Shift+O, for example, falls through
        // unhandled.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        if (e.Key == Key.O) { Search(); e.Handled = true; }
        else if (e.Key == Key.P) { Palette(); e.Handled = true; }
        else if (e.Key == Key.F && _cur != null) { OpenFind(); e.Handled = true; }
        else if (e.Key == Key.W && _cur != null) { CloseTab(_cur, true); e.Handled = true; }
        else if (e.Key == Key.Oem5)
            { SideToggle_Click(this, null); e.Handled = true; }
    }

    void Search_Click(object s, RoutedEventArgs e) { Search(); }

    /// <summary>
    /// The chosen item's action runs only when the picker returns a result; cancelling does
    /// nothing.
    /// </summary>
    void Search(string initial = "")
    {
        // 앞글자 # 은 태그 검색 — 그 글자로 시작하는 태그가 붙은 노트
        Picker.Show(this, "노트 검색  ·  #태그 로 태그 검색", SearchItems, initial)?.Run?.Invoke();
    }

    /// <summary>
    /// An empty query lists all notes newest first; a "#" query keeps notes having a tag that
    /// starts with the rest, so a bare "#" matches every tagged note; other queries match title or
    /// body, title hits ranked first, then by date. At most 30 results are returned.
    /// </summary>
    IEnumerable<PickItem> SearchItems(string q)
    {
        q = q.Trim();
        IEnumerable<Entry> f = _data.Entries;
        if (q == "") f = f.OrderByDescending(e => e.Date);
        else if (q.StartsWith('#')) f = f.Where(e => e.Tags.Any(t => t.StartsWith(q[1..], IgnoreCase))).OrderByDescending(e => e.Date);
        else f = f.Where(e => e.Title.Contains(q, IgnoreCase) || (e.Text ?? "").Contains(q, IgnoreCase))
                    .OrderByDescending(e => e.Title.Contains(q, IgnoreCase)).ThenByDescending(e => e.Date);
        return f.Take(30).Select(e => new PickItem((e.Kind == "info" ? "[정보] " : "") + e.Title,
            Snippet(e, q), () => Show(e)));
    }

    // 검색 결과 밑에 보여 줄 조각 — 날짜와 본문 맥락
    static string Snippet(Entry e, string q)
    {
        // Only "work" entries get a date prefix; other kinds start with an empty string.
        string pre = e.Kind == "work" ? $"{e.Date:yyyy-MM-dd}" : "";
        string t = e.Text ?? "";
        int i = q == "" || q.StartsWith('#') ? -1 : t.IndexOf(q, IgnoreCase);
        if (i < 0) return pre;
        // The window spans 20 characters before the match start to 60 after it, clamped to the
        // text: a match at 100 in a 500-character body yields characters 80 to 159.
        int a = Math.Max(0, i - 20), b = Math.Min(t.Length, i + 60);
        string seg = t[a..b].Replace('\r', ' ').Replace('\n', ' ');
        return pre + "  …" + seg + "…";
    }

    void Palette_Click(object s, RoutedEventArgs e) { Palette(); }

    /// <summary>
    /// The list is rebuilt on every call; filtering compares the query only against each item's
    /// label, not its hint text.
    /// </summary>
    void Palette()
    {
        var cmds = new List<PickItem>
        {
            new("노트 검색", "Ctrl+O", () => Search()),
            new("새 업무일지", "", () => NewWork_Click(this, null)),
            new("새 정보", "", () => NewInfo_Click(this, null)),
            new("다음 업무일지 만들기", "완료 항목 제외", () => NextCopy_Click(this, null)),
            new("링크 삽입", "[[", InsertLink),
            new("웹 링크 삽입", "http 주소", InsertWebLink),
            new("표 삽입", "/표", () => InsertTable_Click(this, null)),
            new("그림 삽입", "", () => InsertImage_Click(this, null)),
            new("영문 대/소문자 변환", "Ctrl+U", ToggleCase),
            new("SQL 정리", "Ctrl+Q", () => FormatSql_Click(this, null)),
            new("JSON 정리", "Ctrl+J", () => FormatJson_Click(this, null)),
            new("쿼리 실행", "Ctrl+Enter", () => RunQuery_Click(this, null)),
            new("DB 연결 관리", "", () => Conns_Click(this, null)),
            new("Git 내 PR 항목 가져오기", "", () => GitPr_Click(this, null)),
            new("사용 방법", "USAGE.md", OpenUsage),
            new("파일 열기 (md / txt)", "뷰어로 보기", () => OpenFile_Click(null, null)),
            new("예시 일지 만들기", "표·그림·쿼리 예시", NewSample),
            new("노트 안에서 찾기", "Ctrl+F", OpenFind),
            new("선택한 할 일 고정 / 해제", "목록 맨 위에 고정", () =>
            { if (TaskList.SelectedItem is TaskItem k) TogglePinTask(k); }),
            new("현재 탭 고정 / 해제", "탭 맨 앞에 고정", () => { if (_cur != null) TogglePinTab(_cur); }),
            new("고정 탭 빼고 모두 닫기", "탭", CloseUnpinnedTabs),
            new("모든 탭 닫기 (고정 포함)", "탭", CloseAllTabs),
            new("현재 탭 왼쪽으로 이동", "Ctrl+Shift+PgUp", () => { if (_cur != null) MoveTabBy(_cur, -1); }),
            new("현재 탭 오른쪽으로 이동", "Ctrl+Shift+PgDn", () => { if (_cur != null) MoveTabBy(_cur, 1); }),
            new("휴지통에서 복구", "삭제한 노트 30일 보관", Trash),
            new("휴지통 비우기", "", EmptyTrash),
            new("백업에서 복원", "자동 백업 파일", BackupRestore),
            new("저장", "Ctrl+S", () => Save_Click(this, null)),
        };
        Picker.Show(this, "명령  (Ctrl+P)", q => cmds.Where(c => c.Label.Contains(q.Trim(), IgnoreCase)))?.Run?.Invoke();
    }

    void Editor_PreviewTextInput(object s, TextCompositionEventArgs e)
    {
        // The second "[" of "[[" is detected by the run before the caret ending in "["; both
        // brackets are dropped and InsertLink puts "[[" back if the pick is cancelled.
        if (e.Text == "[" && Editor.CaretPosition.GetTextInRun(LogicalDirection.Backward).EndsWith('['))
        {
            // 이미 친 [ 하나를 지우고 링크 선택창을 띄운다
            e.Handled = true;
            var pos = Editor.CaretPosition;
            var before = pos.GetPositionAtOffset(-1);
            if (before != null) new TextRange(before, pos).Text = "";
            // Deferred so the picker opens after the current text input has finished processing.
            Dispatcher.BeginInvoke(InsertLink);
        }
        // http로 시작하는 주소 뒤에 공백을 치면 링크로 바꾼다
        else if (e.Text == " ")
        {
            var h = AutoLink();
            if (h != null)
            {
                e.Handled = true;
                // The space goes into a new Run after the hyperlink, so further typing lands
                // outside the link.
                Editor.CaretPosition = new Run(" ", h.ElementEnd).ElementEnd;
            }
        }
        else if (e.Text == "/" && Editor.CaretPosition.Paragraph is Paragraph lp
            && new TextRange(lp.ContentStart, Editor.CaretPosition).Text.Trim() == "")
        { e.Handled = true; Dispatcher.BeginInvoke(Slash); }
    }

    // /명령 — 줄 맨 앞에서 /를 치면 삽입 메뉴가 뜬다
    void Slash()
    {
        // Cancelling the menu re-inserts the "/" that opened it, since that keystroke was
        // swallowed.
        var cmds = new List<PickItem>
        {
            new("표", "3×3 표", () => InsertTable_Click(this, null)),
            new("글머리 목록", "", () => Place(new List(new ListItem(new Paragraph(new Run("항목")))) { MarkerStyle = TextMarkerStyle.Disc })),
            new("번호 목록", "1. 2. 3.", () => Place(new List(new ListItem(new Paragraph(new Run("항목")))) { MarkerStyle = TextMarkerStyle.Decimal })),
            new("제목 1", "큰 제목", () => Place(new Paragraph(new Run("제목")) { FontSize = 24, FontWeight = FontWeights.Bold })),
            new("제목 2", "중간 제목", () => Place(new Paragraph(new Run("제목")) { FontSize = 18, FontWeight = FontWeights.SemiBold })),
            new("콜아웃", "강조 박스", () => Place(new Paragraph(new Run("내용")) { Background = new SolidColorBrush(Color.FromRgb(255, 243, 235)), BorderBrush = AccentBrush, BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 8, 10, 8) })),
            new("코드 블록", "", () => Place(new Paragraph(new Run("코드")) { FontFamily = new FontFamily("Consolas"), Background = new SolidColorBrush(Color.FromRgb(243, 243, 243)), Padding = new Thickness(10, 8, 10, 8) })),
            new("구분선", "", () => Place(new Paragraph { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 8, 0, 8) }, false)),
            new($"오늘 날짜", $"{DateTime.Today:yyyy-MM-dd}", () => { Editor.Focus(); new Run($"{DateTime.Today:yyyy-MM-dd}", Editor.CaretPosition); }),
            new("링크", "[[", InsertLink),
            new("웹 링크", "http 주소", InsertWebLink),
        };
        var pick = Picker.Show(this, "삽입  (/)", q => cmds.Where(c => c.Label.Contains(q.Trim(), IgnoreCase)));
        Editor.Focus();
        if (pick?.Run != null) pick.Run();
        else { new Run("/", Editor.CaretPosition); }
    }

    // 새 요소를 커서 자리(빈 단락이면 그 자리)에 넣는다
    void Place(Block b, bool select = true)
    {
        // The block goes after the caret paragraph, or at the document end when the caret is
        // outside any paragraph; a blank current paragraph is removed so the new block replaces
        // it.
        Editor.Focus();
        var cur = Editor.CaretPosition.Paragraph;
        bool curBlank = cur != null && IsBlank(cur);
        if (cur != null) cur.SiblingBlocks!.InsertAfter(cur, b);
        else Editor.Document.Blocks.Add(b);
        if (curBlank) cur!.SiblingBlocks!.Remove(cur);
        // 표·목록은 뒤에 문단이 필수 (커서가 갈 곳이 없으면 타이핑 불가)
        if ((b is Table || b is List) && b.NextBlock == null) b.SiblingBlocks!.Add(new Paragraph());
        // Paragraphs get their placeholder text selected so typing overwrites it; the divider
        // passes false and other blocks get the caret at their first insertion position.
        if (select && b is Paragraph sp) Editor.Selection.Select(sp.ContentStart, sp.ContentEnd);
        else Editor.CaretPosition = b.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
    }

    void InsertLink()
    {
        Editor.Focus();
        // The current note is excluded, results are newest first, and work notes show their date
        // while others show "정보".
        var pick = Picker.Show(this, "링크할 노트  (제목 검색)", q =>
            _data.Entries.Where(e => e != _cur && e.Title.Contains(q.Trim(), IgnoreCase))
                .OrderByDescending(e => e.Date)
                .Select(e => new PickItem(e.Title, e.Kind == "work" ? $"{e.Date:yyyy-MM-dd}" : "정보", () => PutLink(e))));
        // Focus returns to the editor after the picker dialog before inserting.
        Editor.Focus();
        if (pick?.Run != null) pick.Run();
        else { new Run("[[", Editor.CaretPosition); }
    }

    void PutLink(Entry e)
    {
        // The link shows the note title at the caret and stores the note's Guid after the
        // "worklog:" prefix, which OpenLink parses back.
        var h = new Hyperlink(new Run(e.Title), Editor.CaretPosition)
        {
            NavigateUri = new Uri("worklog:" + e.Id),
            ToolTip = "클릭하면 이동"
        };
        Editor.CaretPosition = new Run(" ", h.ElementEnd).ElementEnd;
    }

    void Editor_Navigate(object s, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Marked handled so the default navigation does not also run.
        e.Handled = true;
        OpenLink(e.Uri.OriginalString);
    }

    void OpenLink(string u)
    {
        // Links using TaskScheme are ignored here.
        if (u.StartsWith(TaskScheme)) return;
        if (u.StartsWith("worklog:"))
        {
            // u[8..] skips the eight characters of "worklog:"; an unparsable or unknown Id is
            // silently ignored.
            if (Guid.TryParse(u[8..], out var id) && _data.Entries.FirstOrDefault(x => x.Id == id) is Entry e) Show(e);
            return;
        }
        // Only absolute http, https and mailto addresses are handed to the shell; any other scheme
        // is dropped.
        if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https" or "mailto")) return;
        // A failure to launch is reported in a message box rather than thrown.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception x) { MessageBox.Show(x.Message); }
    }

    Hyperlink? AutoLink()
    {
        var caret = Editor.CaretPosition;
        var p = caret.Paragraph;
        if (p == null || Up<Hyperlink>(caret.Parent) != null) return null;
        var m = Regex.Match(new TextRange(p.ContentStart, caret).Text, @"https?://\S+$");
        if (!m.Success || !Uri.TryCreate(m.Value, UriKind.Absolute, out var uri)) return null;
        var start = caret.GetPositionAtOffset(-m.Length);
        if (start == null) return null;
        // A hyperlink directly before the caret means the address was already linked, so no second
        // link is made.
        if (caret.GetAdjacentElement(LogicalDirection.Backward) is Hyperlink || Up<Hyperlink>(start.Parent) != null) return null;
        new TextRange(start, caret).Text = ""; // 주소는 지우고 링크로 넣는다
        return new Hyperlink(new Run(m.Value), start)
        { NavigateUri = uri, ToolTip = "클릭하면 이동" };
    }
}
