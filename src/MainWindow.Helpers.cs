/*
 * Helpers for the main window: provider-aware SQL text for identifiers and values, CSV field
 * escaping, ASCII case changes and fixed theme values, plus three small state holders that event
 * handlers bind to. Anything other than the provider string "Oracle" gets PostgreSQL-style output.
 * Each holder reads and writes the owning window through its Host field, such as its data, its
 * info tree and its current and dragged tab. Callers must set a holder's public fields before
 * wiring its handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WorkLog;

public partial class MainWindow : Window
{
    // ---------- 입력 헬퍼 (이름/값 → SQL) ----------
    // PostgreSQL's reserved words (also those that may name a function or type) and Oracle's. ROWID
    // stays bare, so the pseudo-column selected beside a row still matches it.
    static readonly HashSet<string> PgReserved = new((
        "all analyse analyze and any array as asc asymmetric authorization binary both case cast check " +
        "collate collation column concurrently constraint create cross current_catalog current_date " +
        "current_role current_schema current_time current_timestamp current_user default deferrable desc " +
        "distinct do else end except false fetch for foreign freeze from full grant group having ilike in " +
        "initially inner intersect into is isnull join lateral leading left like limit localtime " +
        "localtimestamp natural not notnull null offset on only or order outer overlaps placing primary " +
        "references returning right select session_user similar some symmetric system_user table " +
        "tablesample then to trailing true union unique user using variadic verbose when where window " +
        "with").Split(' '));
    /// <summary>
    /// Upper-case, matching Oracle's folded form; Ident only checks names that already passed the
    /// upper-case pattern, so an exact-case lookup is enough. PgReserved is lower-case for the same
    /// reason.
    /// </summary>
    static readonly HashSet<string> OracleReserved = new((
        "ACCESS ADD ALL ALTER AND ANY AS ASC AUDIT BETWEEN BY CHAR CHECK CLUSTER COLUMN COMMENT COMPRESS " +
        "CONNECT CREATE CURRENT DATE DECIMAL DEFAULT DELETE DESC DISTINCT DROP ELSE EXCLUSIVE EXISTS FILE " +
        "FLOAT FOR FROM GRANT GROUP HAVING IDENTIFIED IMMEDIATE IN INCREMENT INDEX INITIAL INSERT INTEGER " +
        "INTERSECT INTO IS LEVEL LIKE LOCK LONG MAXEXTENTS MINUS MLSLABEL MODE MODIFY NOAUDIT NOCOMPRESS " +
        "NOT NOWAIT NULL NUMBER OF OFFLINE ON ONLINE OPTION OR ORDER PCTFREE PRIOR PUBLIC RAW RENAME " +
        "RESOURCE REVOKE ROW ROWNUM ROWS SELECT SESSION SET SHARE SIZE SMALLINT START SUCCESSFUL SYNONYM " +
        "SYSDATE TABLE THEN TO TRIGGER UID UNION UNIQUE UPDATE USER VALIDATE VALUES VARCHAR VARCHAR2 VIEW " +
        "WHENEVER WHERE WITH").Split(' '));

    /// <summary>
    /// Examples: user_id on PostgreSQL stays bare, user becomes "user", and on Oracle ORDER becomes
    /// "ORDER" while Name becomes "Name".
    /// </summary>
    static string Ident(string name, string provider)
    {
        // Oracle folds unquoted names to upper case and the other providers fold them to lower
        // case, so only names already in that case are left bare, unless they are reserved words
        // such as order or user. Anything else is wrapped in double quotes with inner quotes
        // doubled, so "Order" stays quoted on PostgreSQL.
        var simple = System.Text.RegularExpressions.Regex.IsMatch(name, provider == "Oracle" ? "^[A-Z_][A-Z0-9_$#]*$" : "^[a-z_][a-z0-9_$]*$")
                     && !(provider == "Oracle" ? OracleReserved : PgReserved).Contains(name);
        // A quote inside a name is doubled, so a"b becomes "a""b".
        return simple ? name : "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Turns a value into SQL literal text, chosen by its runtime type.
    /// </summary>
    static string Lit(object? x, string provider)
    {
        bool oct = provider == "Oracle";
        // Both a C# null and a database null become unquoted NULL.
        if (x is null || x is DBNull) return "NULL";
        switch (x)
        {
            // Oracle gets 1/0 here instead of a boolean literal.
            case bool b: return oct ? (b ? "1" : "0") : (b ? "true" : "false");
            // Invariant culture keeps the output free of culture-specific signs or digit grouping.
            case byte or sbyte or short or ushort or int or uint or long or ulong: return Convert.ToString(x, CultureInfo.InvariantCulture)!;
            // "R" gives a round-trip string, and invariant culture always writes '.' as the
            // decimal point.
            case float f: return f.ToString("R", CultureInfo.InvariantCulture);
            case double d: return d.ToString("R", CultureInfo.InvariantCulture);
            case decimal m: return m.ToString(CultureInfo.InvariantCulture);
            case DateTime dt:
            {
                // The fraction is written only when non-zero, so whole-second values stay short. It
                // goes down to the microsecond that PostgreSQL keeps, so a now() value still matches.
                var s = dt.ToString(dt.Ticks % TimeSpan.TicksPerSecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
                // Oracle's TO_DATE mask has no fraction, so only the first 19 characters
                // ("yyyy-MM-dd HH:mm:ss") are passed. The fraction is dropped there.
                return oct ? "TO_DATE('" + s[..19] + "', 'YYYY-MM-DD HH24:MI:SS')" : "'" + s + "'";
            }
            // Only the offset's clock time is written; the offset itself is dropped.
            case DateTimeOffset dto: return Lit(dto.DateTime, provider);
            case DateOnly dd: return oct ? $"TO_DATE('{dd:yyyy-MM-dd}', 'YYYY-MM-DD')" : $"'{dd:yyyy-MM-dd}'";
            // Seconds only; any fraction is cut off, the same for every provider.
            case TimeOnly tt: return $"'{tt:HH:mm:ss}'";
            // The "c" format writes [-][d.]hh:mm:ss[.fffffff], so 26 hours becomes '1.02:00:00'.
            case TimeSpan ts: return $"'{ts:c}'";
            // {0xAB, 0x01} gives HEXTORAW('AB01') on Oracle and the bytea hex form '\xab01'
            // elsewhere.
            case byte[] arr: return oct ? "HEXTORAW('" + Convert.ToHexString(arr) + "')" : "'\\x" + Convert.ToHexString(arr).ToLowerInvariant() + "'";
            // Anything else is quoted with its single quotes doubled, so it's becomes 'it''s'.
            default: return "'" + Convert.ToString(x, CultureInfo.InvariantCulture)!.Replace("'", "''") + "'";
        }
    }

    static readonly StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
    // ---------- 테마 자원 ----------
    static readonly System.Windows.Media.Brush AccentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 106, 33));
    static readonly double[] FontSizes = { 10, 11, 12, 13, 14, 16, 18, 20, 24, 28, 32, 36, 48 };
    static readonly string[] ColorList = { "#000000", "#4B5563", "#9CA3AF", "#FFFFFF", "#DC2626", "#EA580C", "#CA8A04", "#16A34A", "#0D9488", "#2563EB", "#7C3AED", "#DB2777", "#7F1D1D", "#9A3412", "#166534", "#1E3A8A" };
    // 스토어 앱(AUMID) 별칭
    static readonly Dictionary<string, string> StoreApps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mspaint.exe"] = "Microsoft.Paint_8wekyb3d8bbwe!App",
        ["SnippingTool.exe"] = "Microsoft.ScreenSketch_8wekyb3d8bbwe!App"
    };

    // 케이스: up=true면 대문자화, false면 소문자화 (영문 알파벳만)
    internal static char ChangeCase(char c, bool up) => up ? (c >= 'a' && c <= 'z' ? (char)(c - 32) : c) : (c >= 'A' && c <= 'Z' ? (char)(c + 32) : c);

    // ---------- CSV ----------
    internal static string CsvField(object? x) { var s = x is null or DBNull ? "" : (x.ToString() ?? ""); return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\""; }

    // 정보 트리: 그룹(고정 여부별) → 항목
    sealed class InfoTreeBuilder
    {
        /// <summary>
        /// The entry whose item starts selected, matched by reference, not by title.
        /// </summary>
        public Entry? select;
        /// <summary>
        /// Group order here is kept; PinnedGroups membership of a key decides which AddGroups pass
        /// shows it.
        /// </summary>
        public List<IGrouping<string, Entry>> groups = new();
        public MainWindow Host = null!;

        /// <summary>
        /// Tag holds the Entry itself, while group items hold their key string, so the two kinds
        /// can be told apart.
        /// </summary>
        internal TreeViewItem CreateItem(Entry e) => new TreeViewItem
        {
            Header = CreateHeader(e.Pinned ? "📌 " + e.Title : e.Title),
            ToolTip = e.Title,
            Tag = e,
            IsSelected = ReferenceEquals(e, select)
        };

        /// <summary>
        /// Meant to be called once per pinned flag, so each group lands in exactly one pass.
        /// </summary>
        internal void AddGroups(bool pinned)
        {
            foreach (var g in groups.Where(g => Host._data.PinnedGroups.Contains(g.Key) == pinned))
            {
                var gi = new TreeViewItem { Header = CreateHeader((pinned ? "📌 " : "") + "📁 " + g.Key), ToolTip = g.Key, Tag = g.Key, IsExpanded = true };
                // OrderBy on !Pinned puts pinned entries (false) first, then sorts by title.
                foreach (var en in g.OrderBy(e => !e.Pinned).ThenBy(e => e.Title)) gi.Items.Add(CreateItem(en));
                Host.InfoTree.Items.Add(gi);
            }
        }
    }

    // 연결 관리 창 상태
    sealed class ConnDialogState
    {
        public ObservableCollection<Conn> list = null!;
        public DataGrid grid = null!;
        public MainWindow Host = null!;
        public Window OwnerWindow = null!;
        public HashSet<Guid> live = null!;
        /// <summary>
        /// Not read by any member here.
        /// </summary>
        public Func<Entry, bool>? EntryFilter;

        internal void NewConn_Click(object? s, RoutedEventArgs e)
        {
            // The new row is selected and scrolled into view, and its first column is made current
            // before BeginEdit, because BeginEdit opens the current cell, so the name can be typed
            // at once.
            var c = new Conn { Name = "새 연결" };
            list.Add(c);
            grid.SelectedItem = c;
            grid.ScrollIntoView(c);
            grid.CurrentCell = new DataGridCellInfo(c, grid.Columns[0]);
            grid.BeginEdit();
        }

        internal void DeleteSelected()
        {
            // Copied to a list so removing rows below doesn't change the sequence being looped
            // over.
            var sel = grid.SelectedItems.OfType<Conn>().ToList();
            if (sel.Count == 0) return;
            // Only feeds the warning text; the entries themselves are not changed here.
            int used = Host._data.Entries.Count(en => en.ConnId is Guid id && sel.Any(c => c.Id == id));
            if (MessageBox.Show(OwnerWindow,
                    $"선택한 연결 {sel.Count}개를 삭제할까요?\n({string.Join(", ", sel.Select(c => c.Name))})" + (used > 0 ? $"\n이 연결을 쓰는 일지 {used}개는 연결이 풀립니다." : ""),
                    "연결 삭제", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Removing an item while the grid still has an open edit can throw, so the pending row
            // edit is committed first.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            foreach (var c in sel) list.Remove(c);
        }

        internal void OnDeleteClick(object? s, RoutedEventArgs e) => DeleteSelected();

        internal void OnGridKeyDown(object? s, KeyEventArgs ev)
        {
            // A Delete press inside a TextBox editor is left to edit text; Handled keeps the
            // grid's own Delete handling from also running.
            if (ev.Key == Key.Delete && grid.CurrentCell.Column != null && Keyboard.FocusedElement is not TextBox)
            {
                DeleteSelected();
                ev.Handled = true;
            }
        }

        /// <summary>
        /// An entry with no connection is never missing; only an id absent from live counts.
        /// </summary>
        internal bool IsConnMissing(Entry en) => en.ConnId is Guid id && !live.Contains(id);
    }

    // 하단 탭 버튼 하나의 상태와 이벤트
    sealed partial class TabContext
    {
        public MainWindow Host = null!;
        public Entry Tab = null!;
        public Border Border = null!;
        public System.Windows.Media.Brush? origBrush;
        public Thickness origThick;

        /// <summary>
        /// Falls back to Gray when the key is absent or isn't a Brush.
        /// </summary>
        internal System.Windows.Media.Brush FindBrush(string key) => Host.TryFindResource(key) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;

        internal void OnCloseClick(object? s, MouseButtonEventArgs ev)
        {
            Host.CloseTab(Tab, true, false);
            // Marked handled so the press does not bubble on to other handlers.
            ev.Handled = true;
        }

        internal void OnMouseEnter(object? s, MouseEventArgs e) => Border.Background = FindBrush("SelectBrush");

        /// <summary>
        /// Resets to Transparent, not to the saved origBrush.
        /// </summary>
        internal void OnMouseLeave(object? s, MouseEventArgs e) => Border.Background = System.Windows.Media.Brushes.Transparent;

        internal void OnTabClick(object? s, MouseButtonEventArgs e)
        {
            // Clicking the tab already shown does nothing.
            if (!ReferenceEquals(Tab, Host._cur)) Host.Show(Tab);
        }

        // 가운데 버튼으로 탭 닫기
        internal void OnMiddleButtonUp(object? s, MouseButtonEventArgs ev)
        {
            if (ev.ChangedButton == MouseButton.Middle)
            {
                Host.CloseTab(Tab, true, false);
                ev.Handled = true;
            }
        }

        /// <summary>
        /// Only records the dragged entry and its start point relative to the window; nothing moves
        /// here.
        /// </summary>
        internal void OnStartDrag(object? s, MouseButtonEventArgs ev)
        {
            Host._tabDragEntry = Tab;
            Host._tabDragStart = ev.GetPosition(Host);
        }
    }
}
