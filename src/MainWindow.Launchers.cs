/*
 * Builds the quick-launch buttons for programs and folders in _data.Launchers, and runs SQL
 * against a chosen connection, showing the result in ResultGrid. Each launcher button's context
 * menu edits, reorders or deletes its Launcher object, then calls Store.Save(_data) and
 * BuildLaunchers, so the whole row is redrawn after every change. Icons come from shell calls,
 * each with its own fallback. A query run sets _queryCts while it is active, and clicking run
 * again cancels it. A finished result can be copied as tab-separated text, saved as CSV, or
 * inserted into the current log entry as a table of at most 200 rows.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace WorkLog;

public partial class MainWindow
{
    #region 빠른 바로가기

    /// <summary>
    /// 빠른 바로가기 줄의 원소 하나를 그린다 — 프로그램(app Kind)과 폴더(folder Kind) 공통.
    ///   · 폴더: 아이콘 + 폴더명(좁아지면 글자 줄임), 클릭하면 탐색기로 연다, 우클릭 = 이름/폴더 변경·삭제.
    ///   · 프로그램: 아이콘, 클릭하면 실행, 우클릭 = 관리자/일반 실행·전환·exe 변경·삭제.
    /// </summary>
    Button MakeLaunchBtn(Launcher l)
    {
        var isFolder = l.Kind == "folder";
        UIElement art;
        // If the shell gives no icon, a text glyph stands in: a folder emoji for folders,
        // otherwise the first character of the name (for example "Notepad" gives "N"), or "?" when
        // the name is empty.
        if ((isFolder ? FolderIconOf(l.Path) : IconOf(l.Path)) is { } src)
        {
            var img = new Image { Source = src, Width = 26, Height = 26 };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            art = img;
        }
        else art = new TextBlock { Text = isFolder ? "📁" : l.Name.Length > 0 ? l.Name[..1] : "?", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
        Button b = new() { Style = (Style)TryFindResource("LaunchBtn") };
        b.Content = art;

        var menu = new ContextMenu();
        if (isFolder)
        {
            // 폴더는 글자도 같이 놓는다 — 버튼 폭에 맞춰 글자가 잘리게.
            var name = new DirectoryInfo(Path.TrimEndingDirectorySeparator(l.Path)) is { Name: { Length: > 0 } n } ? n : l.Path;
            // A collapsed sidebar gives narrower buttons (44 instead of 62 px). The label's
            // MaxWidth is 6 px less, for example 56 px, and longer names end in an ellipsis.
            double bw = _data.SideCollapsed ? 44 : 62;
            // art was already set as the button's Content. A WPF element can have only one parent,
            // so it is detached here before it goes into the StackPanel.
            b.Content = null;
            b.Width = bw; b.Height = 54;
            var sp = new StackPanel();
            sp.Children.Add(art.With(u => { if (u is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center; }));
            sp.Children.Add(new TextBlock { Text = name, FontSize = 11, Margin = new(0, 2, 0, 0), MaxWidth = bw - 6, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center,
                Foreground = TryFindResource("NavyTextBrush") as Brush ?? Brushes.LightGray });
            b.Content = sp;
            b.ToolTip = l.Name + "  — 클릭하면 탐색기로 열기\n" + l.Path;
            b.Click += (_, _) => OpenFolder(l);
            menu.Items.Add(Mi("탐색기로 열기", () => OpenFolder(l)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Mi("이름 변경", () => Rename(l)));
            // Only the path changes here and the display name is kept; cancelling the dialog
            // changes nothing.
            menu.Items.Add(Mi("폴더 변경", () => { if (PickFolder() is { } f) { l.Path = f; Store.Save(_data); BuildLaunchers(); } }));
        }
        else
        {
            // 왼쪽 클릭 = 실행, 우클릭으로 바로 어느 권한인지 고른다
            b.ToolTip = $"{l.Name}  — 클릭하면 {(l.Admin ? "관리자 권한으로" : "일반 권한으로")} 실행\n{l.Path}";
            // l.Admin is read when the click happens, so the checkable menu item below changes
            // what a plain click does.
            b.Click += (_, _) => RunAsAdmin(l, l.Admin);
            menu.Items.Add(Mi("관리자 권한으로 실행", () => RunAsAdmin(l, true)));
            menu.Items.Add(Mi("일반 권한으로 실행", () => RunAsAdmin(l, false)));
            var ad = new MenuItem { Header = "클릭하면 관리자 권한으로 실행", IsCheckable = true, IsChecked = l.Admin };
            // A checkable MenuItem flips IsChecked before Click is raised, so ad.IsChecked already
            // holds the new choice.
            ad.Click += (_, _) => { l.Admin = ad.IsChecked; Store.Save(_data); BuildLaunchers(); };
            menu.Items.Add(ad);
            menu.Items.Add(new Separator());
            menu.Items.Add(Mi("이름 변경", () => Rename(l)));
            menu.Items.Add(Mi("프로그램 파일 변경", () => { if (PickExe() is { } p) { l.Path = p; Store.Save(_data); BuildLaunchers(); } }));
        }
        menu.Items.Add(Mi("위로 이동", () => MoveLauncher(l, -1)));
        menu.Items.Add(Mi("아래로 이동", () => MoveLauncher(l, +1)));                     // 같은 종류 안에서 한 줄 위/아래로
        menu.Items.Add(new Separator());
        // The launcher is removed by reference, so only this entry goes even if another has the
        // same name or path.
        menu.Items.Add(Mi("바로가기 삭제", () => { _data.Launchers.Remove(l); Store.Save(_data); BuildLaunchers(); }));
        b.ContextMenu = menu;
        return b;
    }

    void Rename(Launcher l)
    {
        // A null result from Ask means the dialog was cancelled, and the name is left as it was.
        if (Ask("바로가기 이름", l.Name) is not { } name) return;
        l.Name = name; Store.Save(_data); BuildLaunchers();
    }

    /// <summary>같은 종류(프로그램/폴더) 안에서 순서를 한 칸 옮긴다.</summary>
    void MoveLauncher(Launcher l, int d)
    {
        // Order is counted only among launchers of the same Kind, but the swap happens in the
        // shared list. Example: [A app, F folder, B app] with B moved up gives same=[A,B] and
        // at=0; positions 2 and 0 are swapped, giving [B, F, A], and F stays where it was.
        var same = _data.Launchers.Where(x => x.Kind == l.Kind).ToList();
        int at = same.IndexOf(l) + d;
        // Moving the first item up or the last item down is ignored.
        if (at < 0 || at >= same.Count) return;
        var o = same[at]; int i = _data.Launchers.IndexOf(l), j = _data.Launchers.IndexOf(o);
        _data.Launchers[i] = o; _data.Launchers[j] = l;
        Store.Save(_data); BuildLaunchers();
    }

    void AddLauncher()
    {
        // The currently selected tab decides whether a folder or a program is added.
        var folder = _data.LaunchTab == "folder";
        var path = folder ? PickFolder() : PickExe();
        if (path == null) return;
        // The suggested name is the folder's own name (or the whole path if that is empty), or the
        // file name without its extension, for example "code.exe" gives "code".
        string defName = folder ? new DirectoryInfo(path).Name is { Length: > 0 } n ? n : path : Path.GetFileNameWithoutExtension(path);
        if (Ask("바로가기 이름", defName) is not { } name) return;
        _data.Launchers.Add(new Launcher { Name = name, Path = path, Kind = folder ? "folder" : "app" });
        Store.Save(_data); BuildLaunchers();
    }

    /// <summary>바로가기로 등록할 프로그램을 고른다.</summary>
    static string? PickExe()
    {
        // Batch files, command scripts and .lnk shortcuts can also be chosen, not only .exe files.
        var dlg = new OpenFileDialog { Title = "실행할 프로그램 선택", Filter = "프로그램|*.exe;*.bat;*.cmd;*.lnk|모든 파일|*.*" };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    /// <summary>바로가기로 만들 폴더를 고른다.</summary>
    static string? PickFolder()
    {
        var dlg = new OpenFolderDialog { Title = "바로가기로 만들 폴더 선택" };
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    /// <summary>탐색기로 연다 — 지워진 폴더는 미리 알린다.</summary>
    void OpenFolder(Launcher l)
    {
        // Existence is checked first, so a moved folder gets a message that points to the menu
        // entry for fixing it.
        if (!Directory.Exists(l.Path))
        {
            MessageBox.Show("폴더를 찾을 수 없습니다.\n" + l.Path + "\n\n우클릭 → 폴더 변경으로 다시 지정하세요.", l.Name);
            return;
        }
        // The path is wrapped in quotes so explorer receives a path containing spaces as one
        // argument.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + l.Path + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show("폴더를 열지 못했습니다.\n\n" + ex.Message, l.Name); }
    }

    void RunAsAdmin(Launcher l, bool admin)
    {
        // As with folders, a missing file is reported before any start is attempted.
        if (!File.Exists(l.Path))
        {
            MessageBox.Show("파일을 찾을 수 없습니다.\n" + l.Path + "\n\n우클릭 → 프로그램 파일 변경으로 다시 지정하세요.", l.Name);
            return;
        }
        try
        {
            // verb = runas 는 UAC 방패가 보이게 하고, 사용자가 취소하면 ERROR_CANCELLED(1223) 를 낸다
            // WorkingDirectory = 파일이 있는 폴더 — 안 넣으면 이 프로세스의 현재 폴더를 물려받는다.
            var psi = new ProcessStartInfo(l.Path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(l.Path) ?? "" };
            // Without the runas verb the program starts with the current process's rights.
            if (admin) psi.Verb = "runas";
            Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { }  // 사용자가 UAC 를 취소 — 조용히
        catch (Exception ex) { MessageBox.Show("실행하지 못했습니다.\n\n" + ex.Message, l.Name); }
    }

    /// <summary>바로가기 파일/exe 의 아이콘. 스토어 앱은 AppsFolder 로 찾고, 셸 API 로 받지 못하면 exe 아이콘으로 물러난다.</summary>
    static ImageSource? IconOf(string path)
    {
        // Store app executables under WindowsApps are looked up in StoreApps by file name, and
        // their icon is taken from the AppsFolder entry. If that returns nothing, the ordinary
        // path lookup below runs.
        if (StoreApps.TryGetValue(Path.GetFileName(path), out var appid)
            && path.Contains(@"\Microsoft\WindowsApps\", StringComparison.OrdinalIgnoreCase))
            if (ShellImage("shell:AppsFolder\\" + appid) is { } pkg) return pkg;
        // Two fallbacks: first the shell's multi-size image, then the icon associated with the
        // file.
        return ShellImage(path) ?? ExeIcon(path);
    }

    static ImageSource? ExeIcon(string path)
    {
        try
        {
            // using disposes the icon after conversion, and Freeze makes the bitmap immutable so
            // WPF can share it freely.
            using var ic = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (ic == null) return null;
            var bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(ic.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            bs.Freeze(); return bs;
        }
        catch { return null; }
    }

    /// <summary>폴더 아이콘 — 셸이 주는 폴더 아이콘.</summary>
    static ImageSource? FolderIconOf(string path)
    {
        try
        {
            var fi = new ShFileInfo();
            // With the use-file-attributes flag, the shell builds the icon from the directory
            // attribute alone, so a folder that no longer exists still gets an icon.
            SHGetFileInfo(path, 0x10, ref fi, (uint)Marshal.SizeOf<ShFileInfo>(), 0x100 | 0x10);   // FILE_ATTRIBUTE_DIRECTORY · ICON|USEFILEATTRIBUTES
            if (fi.hIcon == nint.Zero) return null;
            var bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(fi.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // The icon handle returned by SHGetFileInfo belongs to the caller and is released
            // here.
            DestroyIcon(fi.hIcon);
            bs.Freeze(); return bs;
        }
        catch { return null; }
    }

    /// <summary>셸의 다중 해상도 아이콘: IShellItemImageFactory 로 64px 비트맵을 받는다.</summary>
    static ImageSource? ShellImage(string path)
    {
        // h is declared outside the try so the finally block can delete the bitmap on every exit
        // path, including exceptions.
        nint h = nint.Zero;
        try
        {
            var iid = new Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b");
            SHCreateItemFromParsingName(path, nint.Zero, ref iid, out var factory);
            // The size argument packs width into the low 32 bits and height into the high 32 bits,
            // so 64L<<32|64 asks for 64×64. A non-zero HRESULT or an empty handle yields null.
            if (factory.GetImage(64L << 32 | 64 /* 64×64 */, 0x5 /* BiggerSizeOk · IconOnly */, out h) != 0 || h == nint.Zero)
                return null;
            var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(h, nint.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            var fmt = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);    // 알파 보존 BGRA
            fmt.Freeze(); return fmt;
        }
        catch { return null; }
        finally { if (h != nint.Zero) DeleteObject(h); }
    }
    #endregion

    #region SQL 조회

    /// <summary>
    /// A non-null _queryCts marks a running query. That is how the same button starts a query or
    /// cancels it.
    /// </summary>
    async void RunQuery_Click(object s, RoutedEventArgs e)
    {
        // 실행 중에 다시 누르면 시작이 아니라 취소다.
        if (_queryCts != null) { _queryCts.Cancel(); return; }
        if (ConnBox.SelectedItem is not Conn c)
        {
            // The message depends on whether any connection exists yet or one simply isn't
            // selected.
            MessageBox.Show(_data.Conns.Count == 0 ? "연결 관리에서 DB 연결을 먼저 추가하세요." : "툴바의 연결 목록에서 이 일지에 쓸 DB 연결을 고르세요.");
            return;
        }
        var sql = Target().Text;
        if (string.IsNullOrWhiteSpace(sql)) return;
        if (!Regex.IsMatch(sql, @"^\s*(--[^\n]*\n\s*|/\*.*?\*/\s*)*(select|with|explain|show|values)\b", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            if (MessageBox.Show("조회가 아닌 쿼리입니다. 연결 '" + c.Name + "' 에 실행할까요?\n\n" + (sql.Length > 300 ? sql[..300] + "…" : sql), "쓰기 쿼리 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _queryCts = new();
        // A local copy is kept because finally sets the field to null, while the catch filter
        // still needs this run's token.
        var cts = _queryCts;
        var sw = Stopwatch.StartNew();
        RunBtn.Content = "■  취소";
        try
        {
            // At most 100,000 rows are fetched, and the info text adds a note when the count
            // reaches that limit.
            var t = await Db.QueryAsync(c, sql, cts.Token, 100_000);
            // The last SQL and connection are remembered only after a successful run.
            _lastSql = sql; _lastConn = c;
            ResultGrid.ItemsSource = t.DefaultView;
            ShowResult(true);
            ResultInfo.Text = $"{t.Rows.Count:N0}행{(t.Rows.Count >= 100_000 ? $" (최대 {100_000:N0}행까지만 표시)" : "")} · {sw.ElapsedMilliseconds}ms · 연결 {c.Name}";
            RunBtn.ToolTip = $"{t.Rows.Count}행 · {sw.ElapsedMilliseconds}ms  (쿼리 실행 Ctrl+Enter)";
        }
        catch (Exception ex) when (cts.IsCancellationRequested) { RunBtn.ToolTip = "취소됨 · " + ex.GetType().Name; ResultInfo.Text = "취소됨"; }
        catch (Exception ex) { MessageBox.Show("쿼리를 실행하지 못했습니다.\n(연결: " + c.Name + ")\n\n" + ex.Message, "쿼리 오류"); }
        finally { _queryCts = null; RunBtn.Content = "▶  실행"; }
    }

    /// <summary>결과 표를 펼치거나 접는다(높이만 바꾸고 내용은 보존).</summary>
    void ShowResult(bool? show = null)
    {
        // With no argument the panel toggles. If it is already in the requested state, only the
        // button text is synced.
        bool open = show ?? ResultGrid.Visibility != Visibility.Visible;
        if (open == (ResultGrid.Visibility == Visibility.Visible)) { ResultToggleBtn.Content = open ? "▾  결과" : "▸  결과"; return; }
        if (open)
        {
            ResultGrid.Visibility = Visibility.Visible; ResultSplit.Visibility = Visibility.Visible;
            // The last remembered height is restored, or 150 px if none of at least 60 was stored.
            ResultRow.MinHeight = 60; ResultRow.Height = new GridLength(_resultH >= 60 ? _resultH : 150);
        }
        else
        {
            // The height is saved only when it is above 60, so a squeezed panel doesn't become the
            // next restore height.
            if (ResultRow.ActualHeight > 60) _resultH = ResultRow.ActualHeight;
            ResultGrid.Visibility = Visibility.Collapsed; ResultSplit.Visibility = Visibility.Collapsed;
            ResultRow.MinHeight = 0; ResultRow.Height = GridLength.Auto;
        }
        ResultArrow.Text = open ? "▾" : "▸"; ResultToggleBtn.Content = open ? "▾  결과" : "▸  결과";
    }

    void ResultToggle_Click(object s, RoutedEventArgs e) => ShowResult();

    void Window_SizeChanged(object s, SizeChangedEventArgs e)
    {
        // Work happens only when the height crosses 700 px. Shrinking collapses the task panel and
        // the results, and growing back reopens neither.
        bool small = ActualHeight < 700;
        if (small == _compact) return;
        _compact = small;
        if (small) { TaskExpander.IsExpanded = false; ShowResult(false); }
    }

    /// <summary>결과 전체를 탭 구분으로 — 엑셀에 그대로 붙는다.</summary>
    void ResultCopy_Click(object s, RoutedEventArgs e)
    { if (ResultGrid.ItemsSource is DataView dv) CopyRows(dv.Cast<DataRowView>(), dv.Count); }

    void ResultCopySel_Click(object s, RoutedEventArgs e)
    { var rows = SelectedRows(); if (rows.Count > 0) CopyRows(rows, rows.Count, false); }

    /// <summary>결과 표의 Ctrl+C = 선택한 칸들을 복사.
    /// 열 머리글이 선택돼 있으면 그쪽이 우선이다.</summary>
    void ResultGrid_KeyDown(object s, System.Windows.Input.KeyEventArgs e)
    {
        // Modifiers must be exactly Control, so Ctrl+Shift+C is left to other handlers.
        if (e.Key == System.Windows.Input.Key.C && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (_selCols.Count > 0) CopyHeaders(false);
            else CopySelectedCells();
            e.Handled = true;
        }
    }

    /// <param name="header">복사 첫 줄에 열 제목을 붙인다.</param>
    void CopyRows(IEnumerable<DataRowView> rows, int count, bool header = true)
    {
        try
        {
            if (ResultGrid.ItemsSource is not DataView dv) return;
            var cols = dv.Table.Columns.Cast<DataColumn>().ToList();
            // The capacity guess is 12 characters per cell plus 256, capped at 128M, and computed
            // as long to avoid overflow. For example, 1,000 rows × 10 columns gives 120,256.
            var sb = new StringBuilder((int)Math.Min(128L << 20, (long)count * cols.Count * 12 + 256));
            if (header) sb.AppendJoin('\t', cols.Select(c => c.ColumnName)).Append('\n');
            foreach (var r in rows)
            {
                for (int i = 0; i < cols.Count; i++) { if (i > 0) sb.Append('\t'); sb.Append(Cell(r.Row[i])); }
                sb.Append('\n');
            }
            // Passing true keeps the text on the clipboard after the application exits.
            Clipboard.SetDataObject(sb.ToString(), true);
        }
        catch (Exception ex) { MessageBox.Show("복사하지 못했습니다: " + ex.Message, "결과 복사"); }
    }

    /// <summary>
    /// Null and DBNull become empty, and tabs and line breaks become spaces, so one value can't
    /// shift cells or rows when pasted into a spreadsheet.
    /// </summary>
    static string Cell(object? x) => x is null or DBNull ? "" : (x.ToString() ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>결과를 CSV 로 저장(BOM 붙여 엑셀이 한글을 읽게).</summary>
    void ResultCsv_Click(object s, RoutedEventArgs e)
    {
        try
        {
            if (ResultGrid.ItemsSource is not DataView dv) return;
            // The default file name carries the current date and time to the minute.
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv", FileName = $"query-{DateTime.Now:yyyyMMdd-HHmm}.csv" };
            if (dlg.ShowDialog(this) != true) return;
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            using var w = new StreamWriter(dlg.FileName, false, new System.Text.UTF8Encoding(true));
            var cols = dv.Table.Columns.Cast<DataColumn>().ToList();
            w.WriteLine(string.Join(",", cols.Select(c => CsvField(c.ColumnName))));
            foreach (DataRowView r in dv)
            {
                var vals = cols.Select((c, i) => CsvField(r.Row[i])).ToArray();
                w.WriteLine(string.Join(",", vals));
            }
        }
        catch (Exception ex) { MessageBox.Show("CSV 로 저장하지 못했습니다: " + ex.Message, "결과 저장"); }
    }

    #endregion

    #region 결과 → 일지

    /// <summary>결과를 표로 일지에 붙인다 — 앞 200행까지.</summary>
    void ResultInsert_Click(object s, RoutedEventArgs e)
    {
        // Nothing happens without a result or a current log entry to insert into.
        if (ResultGrid.ItemsSource is not DataView dv || _cur is null) return;
        var cols = dv.Table.Columns.Cast<DataColumn>().ToList();
        var t = new Table { CellSpacing = 0 };
        t.Margin = new(0, 4, 0, 4);
        // One table column is added for each result column, so header and data cells line up by
        // position.
        for (int i = 0; i < cols.Count; i++) t.Columns.Add(Col());
        var g = new TableRowGroup(); t.RowGroups.Add(g);
        var hr = new TableRow(); g.Rows.Add(hr);
        foreach (var c in cols) hr.Cells.Add(MakeCell(c.ColumnName, true));
        // Only the first 200 rows in the view's current order are inserted, after one header row
        // of column names.
        foreach (DataRowView r in dv.Cast<DataRowView>().Take(200))
        {
            var tr = new TableRow(); g.Rows.Add(tr);
            // ItemArray keeps column order, and DBNull values turn into empty text through
            // ToString.
            foreach (var x in r.Row.ItemArray)
                tr.Cells.Add(MakeCell(x?.ToString() ?? "", false));
        }
        Place(t, true);
    }
    #endregion
}
