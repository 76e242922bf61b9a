/*
 * Adds table, image and mouse editing to the rich-text Editor. Mouse-down first tries to start a
 * drag on an image's bottom-right corner or a table column border. Mouse-move then resizes while
 * the left button is held and ends the drag on release; the two handlers share the _imageResize
 * and _tableResize state. Tables use equal star-width columns until a resize pins them to pixels,
 * and a rebuilt context menu edits rows and columns at the clicked cell. Tables holding task links
 * are left out of that menu and of border dragging, and each edit ends with Dirty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Windows.Controls.Image;

namespace WorkLog;

public partial class MainWindow
{
    /// <summary>
    /// Order matters: a resize grab wins, then a task link flips the Done flag of the matching task
    /// in _cur instead of navigating, then any other link with a URI opens, and only then does a
    /// left double-click select a word. Walking up the logical tree lets a click on a run inside a
    /// hyperlink still find that hyperlink.
    /// </summary>
    private void Editor_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (BeginResize(e)) { e.Handled = true; return; }
        var src = e.OriginalSource as DependencyObject;
        while (src is not null && src is not Hyperlink) src = LogicalTreeHelper.GetParent(src);
        if (src is Hyperlink h && h.NavigateUri?.OriginalString.StartsWith(TaskScheme) == true)
        {
            var t = _cur?.Tasks.FirstOrDefault(x => x.Id == TaskId(h));
            if (t is not null) t.Done = !t.Done;
            e.Handled = true;
            return;
        }
        if (src is Hyperlink hl && hl.NavigateUri is not null)
        {
            OpenLink(hl.NavigateUri.OriginalString);
            e.Handled = true;
        }
        else if (e.ClickCount == 2 && e.ChangedButton == MouseButton.Left && SelectWord(e))
            e.Handled = true;
    }

    /// <summary>
    /// Returns the body with each table that contains a link to a task in done removed; links
    /// outside tables stay. An empty body or empty set returns the input unchanged, skipping the
    /// load and pack round trip. ToList collects the matches before any removal, so the document is
    /// not changed while it is being enumerated.
    /// </summary>
    private static string FilterBody(string body, HashSet<Guid> done)
    {
        if (body == "" || done.Count == 0) return body;
        var fd = new FlowDocument();
        LoadBody(new Entry { Body = body }, fd);
        foreach (var l in TaskLinks(fd).Where(h => done.Contains(TaskId(h))).ToList())
            if (Up<Table>(l) is { } t) t.SiblingBlocks.Remove(t);
        return Pack(fd);
    }

    /// <summary>
    /// Each cell holds one paragraph with a single run inside a thin gray border with 6/4 padding;
    /// bold is used for the header row.
    /// </summary>
    private static TableCell MakeCell(string text = "", bool bold = false) => new(new Paragraph(new Run(text)) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal })
    { BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(0.5), Padding = new Thickness(6, 4, 6, 4) };
    /// <summary>
    /// Star width makes the columns share the available width equally until they are pinned to
    /// pixels.
    /// </summary>
    private static TableColumn Col() => new() { Width = new GridLength(1, GridUnitType.Star) };

    /// <summary>
    /// Builds a 3×3 table whose first row holds bold, numbered header text; the other rows are
    /// empty.
    /// </summary>
    private void InsertTable_Click(object s, RoutedEventArgs e)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 4) };
        for (int c = 0; c < 3; c++) t.Columns.Add(Col());
        var rg = new TableRowGroup(); t.RowGroups.Add(rg);
        for (int r = 0; r < 3; r++)
        {
            var row = new TableRow(); rg.Rows.Add(row);
            for (int c = 0; c < 3; c++) row.Cells.Add(MakeCell(r == 0 ? $"항목{c + 1}" : "", r == 0));
        }
        Place(t, true);
    }
    /// <summary>
    /// The new row gets one empty cell per column definition, not per cell of the clicked row. It
    /// goes at the clicked row's index, or one after it when below is set.
    /// </summary>
    private void AddRow(TableCell c, bool below)
    {
        var tb = Up<Table>(c)!; var row = Up<TableRow>(c)!; var rg = Up<TableRowGroup>(c)!;
        var nr = new TableRow();
        for (int i = 0; i < tb.Columns.Count; i++) nr.Cells.Add(MakeCell());
        rg.Rows.Insert(rg.Rows.IndexOf(row) + (below ? 1 : 0), nr);
        Dirty();
    }
    /// <summary>
    /// The insert index is the clicked cell's position, plus one for right. Column definitions and
    /// each row clamp that index separately, so shorter rows still get a cell at their end. For
    /// example, the last of 3 cells with right set gives 3, which appends. If any column already
    /// has a pixel width, the new column is fixed at 120 px instead of star width.
    /// </summary>
    private void AddCol(TableCell c, bool right)
    {
        var tb = Up<Table>(c)!; var row = Up<TableRow>(c)!;
        int i = row.Cells.IndexOf(c) + (right ? 1 : 0);
        int at = Math.Min(i, tb.Columns.Count);
        bool fixd = tb.Columns.Any(x => x.Width.IsAbsolute);
        tb.Columns.Insert(at, fixd ? new TableColumn { Width = new GridLength(120) } : Col());
        foreach (var g in tb.RowGroups) foreach (var r in g.Rows) r.Cells.Insert(Math.Min(i, r.Cells.Count), MakeCell());
        Dirty();
    }
    private void DelRow(TableCell c)
    {
        var row = Up<TableRow>(c)!;
        // Deleting the only row in its group deletes the whole table rather than leaving an empty
        // group.
        if (Up<TableRowGroup>(c)!.Rows.Count == 1) { DelTable(c); return; }
        Up<TableRowGroup>(c)!.Rows.Remove(row); Dirty();
    }
    private void DelCol(TableCell c)
    {
        var tb = Up<Table>(c)!; int i = Up<TableRow>(c)!.Cells.IndexOf(c);
        // With a single column the whole table goes; otherwise rows too short to have that index
        // are skipped.
        if (tb.Columns.Count == 1) { DelTable(c); return; }
        if (i < tb.Columns.Count) tb.Columns.RemoveAt(i);
        foreach (var g in tb.RowGroups) foreach (var r in g.Rows) if (i < r.Cells.Count) r.Cells.RemoveAt(i);
        Dirty();
    }
    private void DelTable(TableCell c)
    {
        var tb = Up<Table>(c)!;
        tb.SiblingBlocks.Remove(tb);
        // Removing the table can leave the document with no blocks, and an empty paragraph keeps a
        // place for the caret.
        if (Editor.Document.Blocks.Count == 0) Editor.Document.Blocks.Add(new Paragraph());
        Dirty();
    }

    /// <summary>
    /// Scans every content position from the start of the document for inline containers that hold
    /// an Image. Each rect takes its top-left from the character rect and its size from the image's
    /// actual size. Returns the first image whose rect or corner zone holds the point, or null. The
    /// scan is linear in document size and runs on every mouse move.
    /// </summary>
    private (Image img, Rect rect)? ImageAt(System.Windows.Point pt)
    {
        for (var p = Editor.Document.ContentStart; p is not null; p = p.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (p.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.ElementStart) continue;
            if (p.GetAdjacentElement(LogicalDirection.Forward) is not InlineUIContainer { Child: Image img }) continue;
            var ch = p.GetCharacterRect(LogicalDirection.Forward);
            var r = new Rect(ch.Left, ch.Top, img.ActualWidth, img.ActualHeight);
            if (r.Contains(pt) || NearCorner(r, pt)) return (img, r);
        }
        return null;
    }
    /// <summary>
    /// The grab zone reaches 12 px inside and 3 px outside the right and bottom edges; with right
    /// 200 and bottom 100, X spans 188–203 and Y spans 88–103.
    /// </summary>
    private static bool NearCorner(Rect r, System.Windows.Point pt) =>
        pt.X >= r.Right - 12 && pt.X <= r.Right + 3 && pt.Y >= r.Bottom - 12 && pt.Y <= r.Bottom + 3;

    /// <summary>
    /// Finds a column border within 4 px of the point in the row under it. Returns the table, the
    /// index of the column left of that border, the border's x and the current widths. Border i is
    /// the left edge of cell i, and the last is the right edge of the final cell, so the table's
    /// outer left edge is never a handle.
    /// </summary>
    private (Table t, int i, double sx, double[] w)? EdgeAt(System.Windows.Point pt)
    {
        var pos = Editor.GetPositionFromPoint(pt, true);
        if (pos is null) return null;
        var cell = CellAt(pos);
        if (cell is null) return null;
        var t = Up<Table>(cell); if (t?.Columns is not { Count: > 1 }) return null;
        var row = Up<TableRow>(cell); if (row is null) return null;
        if (row.Cells.Count != t.Columns.Count || TaskLinks(t).Any()) return null;
        var left = LeftEdges(row); var w = Widths(row, left);
        for (int i = 1; i <= left.Length; i++)
        {
            double edge = i < left.Length ? left[i] : left[^1] + w[^1];
            if (Math.Abs(pt.X - edge) <= 4) return (t, i - 1, edge, w);
        }
        return null;
    }

    /// <summary>
    /// Each left edge is estimated from the first character's position, minus the padding and half
    /// the border.
    /// </summary>
    private static double[] LeftEdges(TableRow row) => row.Cells.Select(c =>
        c.ContentStart.GetCharacterRect(LogicalDirection.Forward).Left - c.Padding.Left - c.BorderThickness.Left / 2).ToArray();

    /// <summary>
    /// Every column but the last takes the gap between neighbouring left edges. The last runs to an
    /// estimated right limit, which is the viewport width minus editor padding measured from the
    /// first cell, and is never under 30. Pixel-width columns keep their stored width. Example:
    /// left {10,110,250}, viewport 500, padding 5+5 gives {100,140,250}.
    /// </summary>
    private double[] Widths(TableRow row, double[] left)
    {
        var w = new double[left.Length];
        for (int i = 0; i < left.Length - 1; i++) w[i] = left[i + 1] - left[i];
        double right = left[0] + Editor.ViewportWidth - Editor.Padding.Left - Editor.Padding.Right;
        w[^1] = Math.Max(30, right - left[^1]);
        var cols = Up<Table>(row)!.Columns;
        for (int i = 0; i < w.Length && i < cols.Count; i++) if (cols[i].Width.IsAbsolute) w[i] = cols[i].Width.Value;
        return w;
    }
    /// <summary>
    /// Converts columns to rounded pixel widths so that dragging changes one column instead of
    /// redistributing star shares.
    /// </summary>
    private static void Pin(Table t, double[] ws)
    {
        for (int i = 0; i < t.Columns.Count && i < ws.Length; i++) t.Columns[i].Width = new GridLength(Math.Round(ws[i]));
    }

    private void Editor_MouseMove(object s, System.Windows.Input.MouseEventArgs e)
    {
        var pt = e.GetPosition(Editor);
        // Width is the start width plus the horizontal travel, clamped to 20–4000. A NaN height
        // lets the uniform stretch keep the aspect ratio.
        if (_imageResize is { } ir)
        {
            if (e.LeftButton != MouseButtonState.Pressed) { EndResize(); return; }
            ir.img.Width = Math.Clamp(ir.start + pt.X - ir.sx, 20, 4000);
            ir.img.Height = double.NaN; e.Handled = true; return;
        }
        // The diagonal cursor only appears while no table drag is running.
        if (_tableResize is null && ImageAt(pt) is (_, var rect) && NearCorner(rect, pt)) { Editor.Cursor = System.Windows.Input.Cursors.SizeNWSE; return; }
        if (_tableResize is { } rs)
        {
            if (e.LeftButton != MouseButtonState.Pressed) { EndResize(); return; }
            // Widths stay at least 30 px; the column was pinned in BeginResize, so this is a pixel
            // width.
            rs.t.Columns[rs.i].Width = new GridLength(Math.Max(30, rs.start + pt.X - rs.sx));
            e.Handled = true; return;
        }
        Editor.Cursor = EdgeAt(pt) is not null ? System.Windows.Input.Cursors.SizeWE : null;
    }

    /// <summary>
    /// An image corner takes priority over a table border. For tables, every column is pinned first
    /// so that the stored start width r.w[r.i] matches a pixel column. Capturing the mouse keeps
    /// moves arriving when the pointer leaves the editor, and returning true lets MouseDown mark
    /// the event handled.
    /// </summary>
    private bool BeginResize(MouseButtonEventArgs e)
    {
        var pt = e.GetPosition(Editor);
        if (ImageAt(pt) is (var img, var rect) && NearCorner(rect, pt)) { _imageResize = (img, pt.X, img.ActualWidth); Editor.CaptureMouse(); return true; }
        if (EdgeAt(pt) is not { } r) return false;
        Pin(r.t, r.w);
        _tableResize = (r.t, r.i, e.GetPosition(Editor).X, r.w[r.i]);
        Editor.CaptureMouse();
        return true;
    }
    private void EndResize()
    {
        // Does nothing when no drag is active, so Dirty runs once per finished drag.
        if (_tableResize is null && _imageResize is null) return;
        _tableResize = null; _imageResize = null;
        Editor.ReleaseMouseCapture();
        Editor.Cursor = null;
        Dirty();
    }
    private void ColWidth(TableCell c)
    {
        var t = Up<Table>(c)!;
        int i = Up<TableRow>(c)!.Cells.IndexOf(c);
        if (i >= t.Columns.Count) return;
        // If any column is still star-sized, every column is pinned so that Value reads as pixels
        // and not as a star factor.
        if (!t.Columns.All(x => x.Width.IsAbsolute)) Pin(t, Widths(Up<TableRow>(c)!, LeftEdges(Up<TableRow>(c)!)));
        string cur = t.Columns[i].Width.Value.ToString("0");
        if (Ask("열 너비 (px)", cur) is not { } v || !double.TryParse(v, out var px)) return;
        // Cancel or unparsable input leaves the pinned widths as they are. Zero or negative input
        // becomes 120 and small values rise to 30, so "-5" gives 120 and "10" gives 30.
        t.Columns[i].Width = new GridLength(Math.Max(30, px > 0 ? px : 120));
        Dirty();
    }

    private void Heading_Click(object s, RoutedEventArgs e)
    {
        Editor.Focus();
        var ps = new List<Paragraph>();
        // Follows NextBlock from the selection's first paragraph to its last, stopping at the
        // first block that is not a paragraph, such as a table.
        for (var p = Editor.Selection.Start.Paragraph; p is not null; p = p.NextBlock as Paragraph)
        { ps.Add(p); if (p == Editor.Selection.End.Paragraph) break; }
        if (ps.Count == 0) return;
        // The first paragraph decides the toggle: unless it is at 18, all become 18 semibold;
        // otherwise local values are cleared so they inherit again.
        bool on = ps[0].FontSize != 18;
        foreach (var p in ps)
        {
            if (on) { p.FontSize = 18; p.FontWeight = FontWeights.SemiBold; }
            else { p.ClearValue(Paragraph.FontSizeProperty); p.ClearValue(Paragraph.FontWeightProperty); }
        }
        Dirty();
    }

    private void InsertImage_Click(object s, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = "이미지|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (d.ShowDialog() != true) return;
        var bmp = new BitmapImage();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.UriSource = new Uri(d.FileName); bmp.EndInit();
        AddImage(bmp);
    }
    private void PasteImage()
    {
        if (System.Windows.Clipboard.GetImage() is not { } bmp) return;
        // The clipboard bitmap is re-encoded to PNG in memory and loaded with OnLoad; the stream
        // is rewound before it is read.
        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
        var ms = new System.IO.MemoryStream(); enc.Save(ms); ms.Position = 0;
        var img = new BitmapImage();
        img.BeginInit(); img.CacheOption = BitmapCacheOption.OnLoad; img.StreamSource = ms; img.EndInit();
        AddImage(img);
    }
    private void AddImage(BitmapSource bmp)
    {
        Editor.Focus();
        // The width is capped at 480, and building the InlineUIContainer at the caret position
        // inserts it there.
        var ui = new Image { Source = bmp, Width = Math.Min(bmp.Width, 480), Stretch = Stretch.Uniform };
        new InlineUIContainer(ui, Editor.CaretPosition);
        Dirty();
    }
    private void SetImgWidth(Image img, double w)
    {
        img.Width = Math.Clamp(w, 20, 4000); img.Height = double.NaN; Dirty();
    }

    private void Editor_Wheel(object s, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Only plain Ctrl qualifies. Each wheel event scales by 10%, so 300 becomes 330 or 270
        // before clamping.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        if (ImageAt(e.GetPosition(Editor)) is not { } r) return;
        var img = r.img;
        SetImgWidth(img, img.ActualWidth * (e.Delta > 0 ? 1.1 : 0.9));
        e.Handled = true;
    }

    /// <summary>
    /// A menu is built on each opening in place of the default one. Image sizes are percentages of
    /// the bitmap's width, falling back to the rendered width, so 50% of 800 gives 400.
    /// </summary>
    private void Editor_ContextMenuOpening(object s, ContextMenuEventArgs e)
    {
        e.Handled = true;
        var menu = new ContextMenu();
        if (ImageAt(Mouse.GetPosition(Editor)) is { } rimg)
        {
            var (img, _) = rimg;
            double nat = (img.Source as BitmapSource)?.Width ?? img.ActualWidth;
            foreach (int p in new[] { 25, 50, 75, 100 })
                menu.Items.Add(Mi($"이미지 크기 {p}%", () => SetImgWidth(img, nat * p / 100)));
            menu.Items.Add(Mi("이미지 너비 지정…", () =>
            {
                if (double.TryParse(Ask("이미지 너비 (px)", img.ActualWidth.ToString("0")), out var w)) SetImgWidth(img, w);
            }));
            menu.Items.Add(new Separator());
        }
        var pos = Editor.GetPositionFromPoint(Mouse.GetPosition(Editor), true);
        // Uses the cell under the mouse, or the caret's cell when the point is not over text.
        TableCell? cell = pos is null ? CellAt(Editor.CaretPosition) : CellAt(pos);
        // Table edits are offered only for tables without task links, matching the rule in EdgeAt.
        if (cell is not null && !FindLinks(Up<Table>(cell)!).Any(h => h.NavigateUri?.OriginalString.StartsWith(TaskScheme) == true))
        {
            menu.Items.Add(Mi("행 위에 추가", () => AddRow(cell, false)));
            menu.Items.Add(Mi("행 아래에 추가", () => AddRow(cell, true)));
            menu.Items.Add(Mi("열 왼쪽에 추가", () => AddCol(cell, false)));
            menu.Items.Add(Mi("열 오른쪽에 추가", () => AddCol(cell, true)));
            menu.Items.Add(Mi("열 너비 설정…", () => ColWidth(cell)));
            menu.Items.Add(Mi("행 삭제", () => DelRow(cell)));
            menu.Items.Add(Mi("열 삭제", () => DelCol(cell)));
            menu.Items.Add(Mi("표 삭제", () => DelTable(cell)));
            menu.Items.Add(new Separator());
        }
        // Standard commands targeted at the Editor supply their own header text and enabled state.
        menu.Items.Add(new MenuItem { Command = ApplicationCommands.Cut, CommandTarget = Editor });
        menu.Items.Add(new MenuItem { Command = ApplicationCommands.Copy, CommandTarget = Editor });
        menu.Items.Add(new MenuItem { Command = ApplicationCommands.Paste, CommandTarget = Editor });
        menu.PlacementTarget = Editor;
        menu.IsOpen = true;
    }

    static bool WordCh(char c) => char.IsLetterOrDigit(c) || c == '_';
    /// <summary>
    /// Grows the range backwards and then forwards one insertion position at a time while the
    /// single character crossed is a word character, up to 1000 steps each way. Returns null when
    /// neither neighbour is a word character.
    /// </summary>
    static TextRange? WordRangeAt(TextPointer pos)
    {
        var s = pos; var e = pos;
        for (int i = 0; i < 1000; i++)
        {
            var n = s.GetNextInsertionPosition(LogicalDirection.Backward); if (n is null) break;
            var t = new TextRange(n, s).Text; if (t.Length != 1 || !WordCh(t[0])) break;
            s = n;
        }
        for (int i = 0; i < 1000; i++)
        {
            var n = e.GetNextInsertionPosition(LogicalDirection.Forward); if (n is null) break;
            var t = new TextRange(e, n).Text; if (t.Length != 1 || !WordCh(t[0])) break;
            e = n;
        }
        return s.CompareTo(e) != 0 ? new TextRange(s, e) : null;
    }
    /// <summary>
    /// Returns false when the point is off the text or not on a word, so MouseDown leaves the event
    /// to default handling.
    /// </summary>
    bool SelectWord(MouseButtonEventArgs e)
    {
        var pos = Editor.GetPositionFromPoint(e.GetPosition(Editor), true);
        if (pos is null) return false;
        var r = WordRangeAt(pos);
        if (r is null) return false;
        Editor.Selection.Select(r.Start, r.End);
        Editor.Focus();
        return true;
    }
}
