/*
 * Shows a text or Markdown file in a read-only window. Open checks that the file exists and builds
 * the window. The constructor decodes the bytes with ReadText. It then either parses them with the
 * shared Markdig pipeline and turns the syntax tree into a WPF FlowDocument through Render, Blocks
 * and AddInlines, or puts the plain text into a read-only TextBox. The file's directory, kept in
 * _dir, is the base against which Img resolves relative image paths and Go resolves relative
 * links. Go opens linked Markdown or text files in a further viewer owned by this one.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Markdig;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace WorkLog;

/// <summary>
/// Markdown(.md)·텍스트 파일 열람창.
/// </summary>
public class FileViewer : Window
{
    /// <summary>
    /// Built once and shared by every viewer; the advanced extensions are what make Markdig produce
    /// the Table, TaskList and tilde emphasis nodes that Blocks and AddInlines handle.
    /// </summary>
    static readonly MarkdownPipeline Pipe = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
    static readonly Brush Ink = b(0x14, 0x18, 0x3B), Muted = b(0x6B, 0x70, 0x8A), Line = b(0xE3, 0xE6, 0xF0),
        CodeBg = b(0xF4, 0xF5, 0xFB), Link = b(0xF2, 0x6A, 0x21);
    static Brush b(byte r, byte g, byte bl) => new SolidColorBrush(Color.FromRgb(r, g, bl));

    /// <summary>
    /// Absolute directory of the opened file, or an empty string when there is none, in which case
    /// relative paths resolve against the process's current directory.
    /// </summary>
    readonly string _dir;

    /// <summary>
    /// Shows a message box and opens nothing when the file is missing. The owner is set only if
    /// that window is already loaded, since WPF refuses an owner that has never been shown. Show is
    /// modeless, so this returns at once.
    /// </summary>
    public static void Open(string path, Window? owner = null)
    {
        if (!File.Exists(path)) { MessageBox.Show("파일이 없습니다.\n" + path); return; }
        var w = new FileViewer(path);
        if (owner is { IsLoaded: true }) w.Owner = owner;
        w.Show();
    }

    FileViewer(string path)
    {
        _dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        Title = Path.GetFileName(path);
        Width = 960; Height = 760;
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/app.ico"));
        Background = (Brush)Application.Current.Resources["BgBrush"];

        string text = ReadText(path);
        UIElement body;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".md" || ext == ".markdown" || ext == ".mdown")
        {
            var doc = Render(Markdig.Markdown.Parse(text, Pipe));
            var viewer = new FlowDocumentScrollViewer { Document = doc, IsToolBarVisible = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            viewer.Background = Brushes.Transparent;
            body = viewer;
        }
        else
        {
            body = new TextBox { Text = text, IsReadOnly = true, FontFamily = new FontFamily("Consolas, Malgun Gothic"),
                FontSize = 14, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(28, 24, 28, 24) };
        }
        Content = new Border { Margin = new Thickness(16), MaxWidth = 980, CornerRadius = new CornerRadius(12),
            Background = Brushes.White, BorderBrush = Line, BorderThickness = new Thickness(1), Child = body };
    }

    /// <summary>
    /// Tries strict UTF-8 first; the decoder throws on any invalid sequence, which sends the whole
    /// file to code page 949 instead. For example, the byte 0xFF never occurs in UTF-8, so a file
    /// containing it always takes the fallback, while pure ASCII passes the first attempt. A
    /// leading byte order mark survives GetString as U+FEFF and is trimmed. The provider
    /// registration is what makes code page 949 available to GetEncoding.
    /// </summary>
    static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            // 유효한 UTF-8이면 그대로, 아니면 cp949(윈도 한글)로 해석
            var utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
            return utf8.GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(949).GetString(bytes);
        }
    }

    FlowDocument Render(MarkdownDocument md)
    {
        var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, Malgun Gothic"),
            FontSize = 15, LineHeight = 24, Foreground = Ink, PagePadding = new Thickness(36, 28, 36, 36),
            ColumnWidth = 10000 };
        foreach (Markdig.Syntax.Block b in md) foreach (System.Windows.Documents.Block w in Blocks(b)) doc.Blocks.Add(w);
        return doc;
    }

    IEnumerable<System.Windows.Documents.Block> Blocks(Markdig.Syntax.Block b)
    {
        switch (b)
        {
            case HeadingBlock h:
                // Level 1 and 2 headings get extra space above and a thin rule below; size falls
                // with level, so level 3 is 18 and levels 4 to 6 all use 16.
                var hp = new Paragraph { Margin = new Thickness(0, h.Level <= 2 ? 18 : 12, 0, 6) };
                AddInlines(hp.Inlines, h.Inline);
                hp.FontSize = h.Level switch { 1 => 26, 2 => 21, 3 => 18, _ => 16 };
                hp.FontWeight = FontWeights.Bold;
                if (h.Level <= 2) hp.BorderBrush = Line;
                if (h.Level <= 2) hp.BorderThickness = new Thickness(0, 0, 0, 1);
                hp.Padding = new Thickness(0, 0, 0, 6);
                yield return hp;
                break;
            case ParagraphBlock p:
                var pp = new Paragraph { Margin = new Thickness(0, 0, 0, 10) };
                AddInlines(pp.Inlines, p.Inline);
                yield return pp;
                break;
            case FencedCodeBlock fc:
                var code = new StringBuilder();
                // The bound is Lines.Count, not the length of the Lines array, which can hold
                // unused slots. Each line gets a newline, so the text ends in one; fence markers
                // and the info string are not among these lines.
                for (int i = 0; i < fc.Lines.Count; i++) code.AppendLine(fc.Lines.Lines[i].Slice.ToString());
                yield return new Paragraph(new Run(code.ToString()))
                {
                    FontFamily = new FontFamily("Consolas, Malgun Gothic"), FontSize = 13,
                    Background = CodeBg, Padding = new Thickness(12), Margin = new Thickness(0, 6, 0, 10),
                    BorderBrush = Line, BorderThickness = new Thickness(1)
                };
                break;
            // FencedCodeBlock is a kind of CodeBlock, so this case only sees indented code blocks,
            // which get the same styling.
            case CodeBlock cb:
                var cc = new StringBuilder();
                for (int i = 0; i < cb.Lines.Count; i++) cc.AppendLine(cb.Lines.Lines[i].Slice.ToString());
                yield return new Paragraph(new Run(cc.ToString()))
                {
                    FontFamily = new FontFamily("Consolas, Malgun Gothic"), FontSize = 13,
                    Background = CodeBg, Padding = new Thickness(12), Margin = new Thickness(0, 6, 0, 10),
                    BorderBrush = Line, BorderThickness = new Thickness(1)
                };
                break;
            // Ordered lists get decimal markers counting from 1 whatever number the source starts
            // at. Each item's child blocks go through Blocks again, so a nested list becomes a
            // List inside the ListItem.
            case ListBlock lb:
                var list = new System.Windows.Documents.List { MarkerStyle = lb.IsOrdered 
                    ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(0, 0, 0, 10) };
                foreach (var item in lb)
                {
                    var li = new ListItem();
                    foreach (var child in ((Markdig.Syntax.ContainerBlock)item)) foreach (var w in Blocks(child)) li.Blocks.Add(w);
                    list.ListItems.Add(li);
                }
                yield return list;
                break;
            // Tables become a Grid inside a BlockUIContainer, with one auto-height row per table
            // row and as many equal star columns as the widest row has cells. A row with fewer
            // cells leaves its trailing columns empty.
            case Markdig.Extensions.Tables.Table t:
                var grid = new Grid { Margin = new Thickness(0, 6, 0, 12) };
                foreach (Markdig.Extensions.Tables.TableRow r in t) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                int cols = t.Cast<Markdig.Extensions.Tables.TableRow>().Max(r => r.Count);
                for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                int ri = 0;
                foreach (Markdig.Extensions.Tables.TableRow r in t)
                {
                    for (int ci = 0; ci < r.Count; ci++)
                    {
                        var cell = (Markdig.Extensions.Tables.TableCell)r[ci];
                        var cp = new TextBlock { Margin = new Thickness(0) };
                        // Only a cell's first block is used, and only when it is a paragraph;
                        // otherwise the cell shows an empty TextBlock.
                        if (cell.Count > 0 && cell[0] is ParagraphBlock cpb) AddInlines(cp.Inlines, cpb.Inline);
                        // Only the first column draws a left edge, so neighbouring cells don't
                        // double the vertical lines; header rows take the code background.
                        var tb = new Border { Padding = new Thickness(10, 6, 10, 6), BorderBrush = Line,
                            BorderThickness = new Thickness(ci == 0 ? 1 : 0, 1, 1, 1),
                            Background = r.IsHeader ? CodeBg : Brushes.Transparent, Child = cp };
                        Grid.SetRow(tb, ri); Grid.SetColumn(tb, ci);
                        grid.Children.Add(tb);
                    }
                    ri++;
                }
                yield return new BlockUIContainer(grid);
                break;
            default:
                yield break;
        }
    }

    /// <summary>
    /// Appends WPF inlines for a Markdig inline container, recursing into emphasis and link
    /// children; a null container adds nothing, and leaf inlines with no case here are skipped.
    /// </summary>
    void AddInlines(InlineCollection into, ContainerInline? ci)
    {
        if (ci == null) return;
        foreach (Markdig.Syntax.Inlines.Inline i in ci)
        {
            switch (i)
            {
                case LiteralInline lit: into.Add(new Run(lit.Content.ToString())); break;
                case LineBreakInline br: into.Add(br.IsHard ? new LineBreak() : new Run(" ")); break;
                case CodeInline code:
                    into.Add(new Run(code.Content) { FontFamily = new FontFamily("Consolas, Malgun Gothic"), FontSize = 13.5,
                        Background = CodeBg, Foreground = new SolidColorBrush(Color.FromRgb(0xC2, 0x41, 0x0C)) });
                    break;
                case EmphasisInline em:
                    // Tilde delimiters give strikethrough. Otherwise two or more delimiter
                    // characters mean bold and one means italic, so **x** is bold and *x* italic.
                    var span = em.DelimiterChar == '~' ? (Span)new Span { TextDecorations = TextDecorations.Strikethrough }
                        : (em.DelimiterCount >= 2 ? new Bold() : new Italic());
                    AddInlines(span.Inlines, em);
                    into.Add(span);
                    break;
                case LinkInline link:
                    if (link.IsImage)
                    {
                        into.Add(Img(link.Url ?? ""));
                    }
                    else
                    {
                        var hl = new Hyperlink { Foreground = Link, Tag = link.Url ?? "" };
                        AddInlines(hl.Inlines, link);
                        if (hl.Inlines.Count == 0) hl.Inlines.Add(new Run(link.Url ?? ""));
                        hl.Click += (_, _) => Go((string)hl.Tag);
                        into.Add(hl);
                    }
                    break;
                case AutolinkInline auto:
                    var autoLink = new Hyperlink(new Run(auto.Url)) { Foreground = Link, Tag = auto.Url };
                    // Email autolinks get the mailto: prefix only at click time, so Go hands them
                    // to the shell instead of treating them as file paths.
                    autoLink.Click += (_, _) => Go(auto.IsEmail ? "mailto:" + auto.Url : auto.Url);
                    into.Add(autoLink);
                    break;
                case TaskList tl:
                    into.Add(new Run(tl.Checked ? "☑ " : "☐ "));
                    break;
                // Must stay after the link and emphasis cases, which are container inlines too;
                // any other container is flattened into the current collection.
                case ContainerInline sub: AddInlines(into, sub); break;
            }
        }
    }

    /// <summary>
    /// Addresses starting with http, which includes https, load from the web. Anything else is a
    /// path relative to the file's directory with forward slashes converted: with _dir ending in
    /// docs, img/a.png resolves to docs\img\a.png, while a rooted path replaces _dir. Any exception
    /// while building the URI or the bitmap yields a grey placeholder naming the URL.
    /// </summary>
    System.Windows.Documents.Inline Img(string url)
    {
        try
        {
            Uri src = url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new Uri(url) : new Uri(Path.GetFullPath(Path.Combine(_dir, url.Replace('/', Path.DirectorySeparatorChar))));
            var bmp = new BitmapImage();
            bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.UriSource = src; bmp.EndInit();
            // Width is capped at 760, so a 1200 px wide image shows at 760 and a 400 px one keeps
            // its own size. A web image is still downloading here, so its width is set once it has
            // arrived.
            var img = new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.Uniform, MaxWidth = 760, Width = Math.Min(bmp.Width, 760) };
            if (bmp.IsDownloading) bmp.DownloadCompleted += (_, _) => img.Width = Math.Min(bmp.Width, 760);
            return new InlineUIContainer(img);
        }
        catch { return new Run("[그림: " + url + "]") { Foreground = Muted }; }
    }

    /// <summary>
    /// Web and mail addresses go to the shell, which needs UseShellExecute. Anything else is a path
    /// relative to the file's directory with any fragment after # dropped, so other.md#intro opens
    /// other.md from the same folder in a new viewer, at its top. Extensions other than .md,
    /// .markdown and .txt do nothing.
    /// </summary>
    void Go(string href)
    {
        if (href.StartsWith("http://") || href.StartsWith("https://") || href.StartsWith("mailto:"))
        { Process.Start(new ProcessStartInfo(href) { UseShellExecute = true }); return; }
        string path = Path.GetFullPath(Path.Combine(_dir, href.Split('#')[0].Replace('/', Path.DirectorySeparatorChar)));
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".md" || ext == ".markdown" || ext == ".txt") FileViewer.Open(path, this);
    }
}
