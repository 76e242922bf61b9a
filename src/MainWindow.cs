/*
 * A work-log and notes window. It loads all entries into one data object and lists them in two
 * trees: work entries grouped by month, and info entries grouped by name. Chosen entries open into
 * tabs and a rich-text editor. Edits restart a three-second timer, and when it fires the current
 * entry is committed and the whole data set is saved. Open commits the previous entry before
 * loading the next one, with _loading set so that filling the controls does not write back or
 * schedule a save. Closing tries one final save and can be cancelled if it fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace WorkLog;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once in the field initializer, before the constructor body runs, so every handler
    /// below works on this single instance.
    /// </summary>
    readonly Data _data = Store.Load();
    /// <summary>
    /// Debounce timer: Dirty restarts it on each edit, so a save happens three seconds after the
    /// last change, and the Tick handler stops it so it fires once.
    /// </summary>
    readonly DispatcherTimer _save = new() { Interval = TimeSpan.FromSeconds(3) };
    Entry? _cur;
    /// <summary>
    /// True while Open fills the title, date and editor, so their change events neither overwrite
    /// the entry nor schedule a save.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Limits the failure message to once per run of failed saves; a successful save resets it.
    /// </summary>
    bool _saveWarned;
    /// <summary>
    /// Hyperlinks whose URI starts with this prefix keep their stored foreground in LoadBody; all
    /// other links lose it.
    /// </summary>
    const string TaskScheme = "worklog-task:";
    System.Windows.Media.Color _lastColor = System.Windows.Media.Color.FromRgb(220, 38, 38);
    (Image img, double sx, double start)? _imageResize; (Table t, int i, double sx, double start)? _tableResize;
    bool _pasteRich, _syncingFormat;
    System.Windows.Controls.Primitives.Popup? _palette; CancellationTokenSource? _queryCts; Conn? _lastConn; bool _compact;
    double _resultH = 150;
    string _lastSql = "";
    Style? _selHeaderStyle;
    const string TabDragFormat = "WorkLogTab";
    Entry? _tabDragEntry; Point? _tabDragStart;
    const string TaskDragFormat = "WorkLogTask";
    Point? _taskDragStart; TaskItem? _taskDragItem;
    const string NoteDragFormat = "WorkLogNote";
    Entry? _noteDragEntry; Point? _noteDragStart;
    TextBlock? _dropMark;
    DataGridColumn? _ctxColumn;
    readonly HashSet<DataGridColumn> _selCols = new();
    /// <summary>
    /// Entries shown as tabs, in tab order; restored from the stored ids at startup, with missing
    /// ids and duplicates skipped.
    /// </summary>
    readonly List<Entry> _tabs = new();
    DateTime _taskResetAt = DateTime.MinValue;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, nint pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint h);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern nint SHGetFileInfo(string path, uint attrs, ref ShFileInfo fi, uint size, uint flags);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint h);

    public MainWindow()
    {
        InitializeComponent();
        var demo = SeedSample(false);
        // Runs once per data file because the flag is set at once: an existing work entry whose
        // title starts with the sample prefix is pinned, and only if none exists and the first
        // SeedSample call returned null is SeedSample called with true.
        if (!_data.SamplePinned)
        {
            _data.SamplePinned = true;
            var guide = _data.Entries.FirstOrDefault(x => x.Kind == "work" && x.Title.StartsWith("예시 업무일지"));
            if (guide != null) guide.Pinned = true;
            else if (demo == null) demo = SeedSample(true);
        }
        // The old "template" kind is turned into "info", and ungrouped ones are put in a fallback
        // group so they stay together.
        foreach (var e in _data.Entries.Where(x => x.Kind == "template"))
        { e.Kind = "info"; if (e.Group == "") e.Group = "템플릿(이전)"; }
        // Drops trash items deleted more than 30 days ago; items with no deletion time are kept.
        _data.Trash.RemoveAll(t => t.DeletedAt != null && t.DeletedAt < DateTime.Now.AddDays(-30));
        Editor.IsInactiveSelectionHighlightEnabled = true;
        ConnBox.ItemsSource = _data.Conns;
        if (_data.Conns.Count > 0) ConnBox.SelectedIndex = 0;
        // Entries with a body but no search text are indexed by loading the body into a throwaway
        // document, so search data exists without opening each entry.
        foreach (var e in _data.Entries.Where(x => x.Text == null && x.Body != ""))
        { var doc = new FlowDocument(); LoadBody(e, doc); Index(e, doc); }

        _save.Tick += (_, _) => { _save.Stop(); AutoSave(); };
        Editor.TextChanged += (_, _) => Dirty();
        TitleBox.TextChanged += (_, _) => TitleChanged();
        DateBox.SelectedDateChanged += (_, _) => DateChanged();
        InitTreeDrag();
        InitTabDrag();
        InitTaskDrag();
        InitFormatBar();
        Editor.PreviewMouseMove += Editor_MouseMove;
        Editor.PreviewMouseLeftButtonUp += (_, _) => EndResize();
        foreach (var tv in new[] { WorkTree, InfoTree })
            tv.PreviewMouseRightButtonDown += (_, ev) =>
            {
                // Walks up from the clicked element, using the visual parent for visuals and the
                // logical parent otherwise (such as a Run inside a TextBlock), and selects the
                // first TreeViewItem found so the context menu acts on the right-clicked item.
                for (DependencyObject? o = ev.OriginalSource as DependencyObject; o != null;
                     o = o is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                         ? System.Windows.Media.VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
                    if (o is TreeViewItem tvi) { tvi.IsSelected = true; break; }
            };
        ApplySide();
        BuildLaunchers();
        ApplyTaskArea();

        foreach (var id in _data.OpenTabs)
            if (_data.Entries.FirstOrDefault(x => x.Id == id) is { } e && !_tabs.Contains(e)) _tabs.Add(e);
        Refresh();
        // Startup priority: a newly seeded sample, then the last active tab, then the first
        // restored tab.
        var last = _data.LastTab is { } lid
            ? _data.Entries.FirstOrDefault(x => x.Id == lid) : null;
        if (demo is not null) Show(demo);
        else if (last is not null) Show(last);
        else if (_tabs.Count > 0) Show(_tabs[0]);
        RebuildTabs();
        // Each existing, viewable file named on the command line opens once the window has loaded.
        foreach (var a in Environment.GetCommandLineArgs().Skip(1).Where(a => File.Exists(a) && IsViewable(a)))
            Loaded += (_, _) => FileViewer.Open(a, this);
    }

    void Dirty()
    { if (_loading || _cur == null) return; _save.Stop(); _save.Start(); }

    void AutoSave()
    { if (!TrySave()) return; UpdateMeta(); RefreshLabel(); UpdateTaskHeader(); }

    /// <summary>
    /// On failure the timer is restarted, so saving is retried every three seconds until it
    /// succeeds.
    /// </summary>
    bool TrySave()
    {
        try { SaveAll(); _saveWarned = false; return true; }
        catch (Exception ex)
        {
            if (!_saveWarned) { _saveWarned = true; System.Windows.MessageBox.Show("저장하지 못했습니다. 계속 시도합니다.\n\n" + ex.Message, "저장 실패"); }
            _save.Start(); return false;
        }
    }

    void TitleChanged()
    { if (_loading || _cur == null) return; _cur.Title = TitleBox.Text; RefreshLabel(); Dirty(); }
    /// <summary>
    /// Only a change of calendar day counts, and it rebuilds the tree with Refresh(_cur) because
    /// the entry may move to a different month group.
    /// </summary>
    void DateChanged()
    {
        if (_loading || _cur == null || DateBox.SelectedDate is not { } d ||
            d.Date == _cur.Date.Date) return;
        _cur.Date = d; Refresh(_cur); Dirty();
    }

    /// <summary>
    /// Info entries rebuild their whole tree, since a new title can change their sort position.
    /// Work headers are updated in place, both for pinned items at the top level and for items
    /// inside month groups.
    /// </summary>
    void RefreshLabel()
    {
        if (_cur == null) return;
        RebuildTabs();
        if (_cur.Kind == "info") { Refresh(_cur); return; }
        foreach (TreeViewItem g in WorkTree.Items)
        {
            if (g.Tag == _cur) { g.Header = CreateHeader("📌 " + _cur.Title); g.ToolTip = _cur.Title; }
            foreach (TreeViewItem it in g.Items)
                if (it.Tag == _cur) { it.Header = CreateHeader(_cur.ToString()); it.ToolTip = _cur.ToString(); }
        }
    }

    /// <summary>
    /// Work tree: pinned entries first, then "yyyy-MM" groups, newest month first and newest entry
    /// first within each. Info tree: groups sorted by name are added through AddGroups(true) before
    /// the pinned ungrouped items and AddGroups(false) before the unpinned ones, which are sorted
    /// by title.
    /// </summary>
    void Refresh(Entry? select = null)
    {
        var info = new InfoTreeBuilder { select = select, Host = this };
        WorkTree.Items.Clear();
        foreach (var e in _data.Entries.Where(e => e.Kind == "work" && e.Pinned))
            WorkTree.Items.Add(new TreeViewItem
            { Header = CreateHeader("📌 " + e.Title), ToolTip = e.Title, Tag = e, IsSelected = e == select });
        foreach (var grp in _data.Entries.Where(e => e.Kind == "work" && !e.Pinned)
            .GroupBy(e => e.Date.ToString("yyyy-MM")).OrderByDescending(g => g.Key))
        {
            var g = new TreeViewItem { Header = grp.Key, IsExpanded = true };
            foreach (var e in grp.OrderByDescending(e => e.Date))
                g.Items.Add(new TreeViewItem
                { Header = CreateHeader(e.ToString()), ToolTip = e.ToString(), Tag = e, IsSelected = e == select });
            WorkTree.Items.Add(g);
        }

        InfoTree.Items.Clear();
        info.groups = _data.Entries.Where(e => e.Kind == "info" && e.Group != "")
            .GroupBy(e => e.Group).OrderBy(g => g.Key).ToList();
        var items = _data.Entries.Where(e => e.Kind == "info" && e.Group == "")
            .OrderBy(e => e.Title).ToList();
        info.AddGroups(true);
        foreach (var e in items.Where(e => e.Pinned)) InfoTree.Items.Add(info.CreateItem(e));
        info.AddGroups(false);
        foreach (var e in items.Where(e => !e.Pinned)) InfoTree.Items.Add(info.CreateItem(e));
    }

    static TextBlock CreateHeader(string t) => new() { Text = t, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Tab index 0 is the work tree; any other index reads the info tree.
    /// </summary>
    Entry? Selected() => Tabs.SelectedIndex == 0
        ? (WorkTree.SelectedItem as TreeViewItem)?.Tag as Entry
        : (InfoTree.SelectedItem as TreeViewItem)?.Tag as Entry;

    void Tree_SelectedItemChanged(object s, RoutedPropertyChangedEventArgs<object?> e)
    { if ((e.NewValue as TreeViewItem)?.Tag is Entry en) Open(en); }

    /// <summary>
    /// The previous entry must be committed before _cur changes, or its editor contents would be
    /// saved under the new entry. An entry without a connection id adopts whatever connection is
    /// currently selected.
    /// </summary>
    void Open(Entry e)
    {
        if (e == _cur) return;
        Commit();
        _loading = true; _cur = e;
        if (!_tabs.Contains(e)) _tabs.Add(e);
        _data.LastTab = e.Id;
        RebuildTabs();
        TaskPanel.Visibility = e.Kind == "work" ? Visibility.Visible : Visibility.Collapsed;
        ApplyTaskArea();
        if (e.ConnId != null) SelectConn(e.ConnId);
        e.ConnId = (ConnBox.SelectedItem as Conn)?.Id;
        TitleBox.Text = e.Title;
        DateBox.SelectedDate = e.Date;
        TaskList.ItemsSource = e.Tasks;
        // A fresh document is created on each open, so nothing from the previous entry carries
        // over.
        Editor.Document = new FlowDocument
        {
            PagePadding = new Thickness(0), LineHeight = 22,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Malgun Gothic")
        };
        LoadBody(e, Editor.Document);
        WireTasks();
        UpdateTaskHeader();
        if (e.Text == null) Index(e, Editor.Document); // 구버전 항목 역인덱스 보강
        _loading = false;
        UpdateMeta();
    }

    /// <summary>
    /// An empty body leaves the document empty; otherwise the base64 text is decoded and loaded as
    /// a XAML package, the same format Pack writes.
    /// </summary>
    static void LoadBody(Entry e, FlowDocument doc)
    {
        if (e.Body == "") return;
        new TextRange(doc.ContentStart, doc.ContentEnd)
            .Load(new MemoryStream(Convert.FromBase64String(e.Body)), DataFormats.XamlPackage);
        foreach (var h in FindLinks(doc).Where(h => h.NavigateUri?.OriginalString.StartsWith(TaskScheme) != true))
            h.ClearValue(TextElement.ForegroundProperty);
    }

    static string Pack(FlowDocument doc)
    {
        var ms = new MemoryStream();
        new TextRange(doc.ContentStart, doc.ContentEnd).Save(ms, DataFormats.XamlPackage);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Depth-first search through the logical tree, returning hyperlinks at any nesting level,
    /// including ones inside table cells or lists.
    /// </summary>
    static IEnumerable<Hyperlink> FindLinks(DependencyObject o)
    {
        foreach (var c in LogicalTreeHelper.GetChildren(o).OfType<DependencyObject>())
        {
            if (c is Hyperlink h) yield return h;
            foreach (var x in FindLinks(c)) yield return x;
        }
    }

    static void Index(Entry e, FlowDocument doc)
    {
        e.Text = new TextRange(doc.ContentStart, doc.ContentEnd).Text;
        // The 8-character "worklog:" prefix is cut off and the rest parsed as a Guid; failed
        // parses become Guid.Empty and are filtered out, and repeated links are kept once.
        e.Links = FindLinks(doc).Select(h => h.NavigateUri?.OriginalString ?? "")
            .Where(u => u.StartsWith("worklog:")).Select(u => Guid.TryParse(u[8..], out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty).Distinct().ToList();
        // A tag is a # not preceded by a word character or &, so HTML entities like &#39; are
        // skipped; all-digit tags such as #123 are dropped, and duplicates are compared without
        // regard to case.
        e.Tags = System.Text.RegularExpressions.Regex.Matches(e.Text, @"(?<![\w&])#([\w가-힣][\w가-힣\-/]*)")
            .Select(m => m.Groups[1].Value).Where(t => !t.All(char.IsDigit))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Skipped while loading so a half-filled editor is never written into the entry; if the date
    /// picker is cleared, the old date is kept.
    /// </summary>
    void Commit()
    {
        if (_cur == null || _loading) return;
        _cur.Title = TitleBox.Text; _cur.Date = DateBox.SelectedDate ?? _cur.Date;
        SyncTasksFromDoc();
        _cur.Body = Pack(Editor.Document);
        Index(_cur, Editor.Document);
    }

    /// <summary>
    /// Commit comes first so the editor's unsaved text, tasks and index are in the data before it
    /// is written.
    /// </summary>
    void SaveAll()
    { Commit(); Store.Save(_data); }

    void Save_Click(object s, RoutedEventArgs e)
    { _save.Stop(); AutoSave(); }
    /// <summary>
    /// If the save fails and the user does not answer Yes, closing is cancelled and the retry timer
    /// restarted; otherwise the store is closed.
    /// </summary>
    void Window_Closing(object s, System.ComponentModel.CancelEventArgs e)
    {
        _save.Stop();
        if (!TrySave() && System.Windows.MessageBox.Show("저장하지 못했습니다. 그래도 종료할까요? (최근 변경이 사라질 수 있습니다)", "저장 실패", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            { e.Cancel = true; _save.Start(); }
        else Store.Close();
    }

    /// <summary>
    /// Cancelling the prompt gives null and adds nothing; an empty work title is accepted, while
    /// info titles must be non-blank.
    /// </summary>
    void NewWork_Click(object s, RoutedEventArgs e)
    { if (Ask("새 업무일지 제목", $"{DateTime.Today:yyyy-MM-dd} 업무일지") is not { } t) return; Add(new Entry { Title = t }); }
    void NewInfo_Click(object s, RoutedEventArgs e)
    { if (Ask("새 정보 제목", "") is { } t && !string.IsNullOrWhiteSpace(t)) Add(new Entry { Kind = "info", Title = t }); }
    /// <summary>
    /// Saves the current entry first, then Show switches to the matching tree tab, rebuilds it with
    /// the new entry selected and opens it.
    /// </summary>
    void Add(Entry n) { TrySave(); _data.Entries.Add(n); Show(n); }
    void Show(Entry n)
    { Tabs.SelectedIndex = n.Kind == "work" ? 0 : 1; Refresh(n); Open(n); }

    /// <summary>
    /// Needs a selected work entry. The new one is dated today, its body is filtered using the ids
    /// of tasks marked done, and its tasks are copied from the previous entry.
    /// </summary>
    void NextCopy_Click(object s, RoutedEventArgs e)
    {
        if (Selected() is not { Kind: "work" } prev) return;
        TrySave();
        if (Ask("다음 업무일지 제목", $"{DateTime.Today:yyyy-MM-dd} 업무일지") is not { } t) return;
        Add(new Entry
        {
            Title = t, Date = DateTime.Today,
            Body = FilterBody(prev.Body, prev.Tasks.Where(x => x.Done).Select(x => x.Id).ToHashSet()),
            Tasks = CopyTasks(prev.Tasks, true)
        });
    }
}
