/*
 * Support types for a WPF work-log window, plus the data model it saves. The nested TabContext
 * takes drag-and-drop and menu actions for one tab and passes each to the host window, which does
 * the actual reordering, pinning and closing. Several small holder classes keep the state that
 * event handlers and predicates need. The shell interop declarations describe native structures
 * and a COM interface. TaskItem, Entry, Launcher and Data form the model; the JsonIgnore
 * attributes keep their computed members out of JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using Markdig;
using PoorMansTSqlFormatterRedux;

namespace WorkLog;

public partial class MainWindow : Window
{
    private sealed partial class TabContext
    {
        /// <summary>
        /// A move is accepted only when a tab is being dragged, it is not this tab, and both tabs
        /// have the same pinned state. The accent edge shows where the drop will land: past half
        /// the width means after. For example, with a width of 120 and X at 70, the right edge gets
        /// the 3-px border.
        /// </summary>
        internal void OnDragOver(object a, DragEventArgs ev)
        {
            var s = Host.DraggedTab(ev); if (s != null && s != Tab && Host.IsPinnedTab(s) == Host.IsPinnedTab(Tab)) { ev.Effects = DragDropEffects.Move; bool after = ev.GetPosition(Border).X > Border.ActualWidth / 2; Border.BorderBrush = FindBrush("AccentBrush"); Border.BorderThickness = after ? new Thickness(0, 0, 3, 0) : new Thickness(3, 0, 0, 0); } else ev.Effects = DragDropEffects.None; ev.Handled = true;
        }
        internal void OnDragLeave(object a, DragEventArgs c)
        {
            // Restores the border saved in origBrush and origThick, so the drop indicator clears
            // when the drag moves away.
            Border.BorderBrush = origBrush; Border.BorderThickness = origThick;
        }
        internal void OnDrop(object a, DragEventArgs ev)
        {
            // The highlight is reset before the checks so that a rejected drop also clears it. The
            // same checks as in OnDragOver then stop this method from moving a tab between the
            // pinned and unpinned sets.
            Border.BorderBrush = origBrush; Border.BorderThickness = origThick; var s = Host.DraggedTab(ev); if (s != null && s != Tab && Host.IsPinnedTab(s) == Host.IsPinnedTab(Tab)) Host.ReorderTab(s, Tab, ev.GetPosition(Border).X > Border.ActualWidth / 2); ev.Handled = true;
        }
        internal void TogglePin()
        {
            Host.TogglePinTab(Tab);
        }
        internal void MoveUp()
        {
            // Steps of -1 and +1 move the tab one position earlier or later; the host handles the
            // bounds.
            Host.MoveTabBy(Tab, -1);
        }
        internal void MoveDown()
        {
            Host.MoveTabBy(Tab, 1);
        }
        internal void CloseThis()
        {
            Host.CloseTab(Tab, true, true);
        }
        internal void CloseOthers()
        {
            Host.CloseOtherTabs(Tab);
        }
    }

    /// <summary>
    /// Holds the close glyph and its tab so the hover handlers can switch between the accent and
    /// muted brushes looked up through the tab.
    /// </summary>
    private sealed class CloseHoverHandler
    {
        public TextBlock close;
        public MainWindow.TabContext TabHandler;
        internal void OnCloseMouseEnter(object a, MouseEventArgs b)
        {
            close.Foreground = TabHandler.FindBrush("AccentBrush");
        }
        internal void OnCloseMouseLeave(object a, MouseEventArgs b)
        {
            close.Foreground = TabHandler.FindBrush("MutedBrush");
        }
    }

    private sealed class TaskLinkNavigator
    {
        public TaskItem Task;
        public MainWindow Owner;
        public Hyperlink Link;
        internal bool MatchesTask(Hyperlink h)
        {
            return TaskId(h) == Task.Id;
        }
        internal void ScrollToLink()
        {
            // The caret goes just past the link, or to its end if there is no next insertion
            // position. The view then scrolls so the link's top sits 20 px below the viewport top,
            // clamped at 0. For example, an offset of 300 and cr.Top of 150 give 430.
            Owner.Editor.Focus(); Owner.Editor.CaretPosition = Link.ElementEnd.GetNextInsertionPosition(LogicalDirection.Forward) ?? Link.ElementEnd; var cr = Link.ElementStart.GetCharacterRect(LogicalDirection.Forward); Owner.Editor.ScrollToVerticalOffset(Math.Max(0, Owner.Editor.VerticalOffset + cr.Top - 20));
        }
    }

    private sealed class TaskLinkFilter
    {
        public TaskItem Task;
        public Func<Hyperlink, bool> Matcher;
        internal bool MatchesTask(Hyperlink h)
        {
            return TaskId(h) == Task.Id;
        }
    }

    private sealed class InlineFilter
    {
        public Hyperlink Link;
        public Func<Inline, bool> Filter;
        /// <summary>
        /// Compares by reference, so it returns true for every inline except this exact link
        /// object.
        /// </summary>
        internal bool IsNotLink(Inline i)
        {
            return i != Link;
        }
    }

    private static class PredicateCache
    {
        public static Func<char, bool> CharPredicate;
        public static Func<string, bool> StringTest;
        public static Func<string, bool> StringCheck;
    }

    /// <summary>
    /// Sequential Unicode layout matching the shell's file-info structure, with the two strings
    /// held inline at fixed sizes of 260 and 80 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public nint hIcon; public int iIcon; public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so callers must check it
        /// before using hbitmap.
        /// </summary>
        [PreserveSig] int GetImage(long size, int flags, out nint hbitmap);
    }
}

static class UiExt
{
    /// <summary>
    /// Runs the action on the object and returns that same object, so it can be configured inside
    /// an expression.
    /// </summary>
    public static T With<T>(this T x, Action<T> a) { a(x); return x; }
}

public class TaskItem : INotifyPropertyChanged
{
    public Guid Id { get; set; } = Guid.NewGuid();
    private bool _done, _pinned;
    /// <summary>
    /// Takes the absolute value and then the remainder by the six palette colors; -7 becomes 7,
    /// which maps to index 1. int.MinValue makes Math.Abs throw OverflowException.
    /// </summary>
    public static Color ColorOf(int i) => Palette[Math.Abs(i) % Palette.Length];
    /// <summary>
    /// The setters raise PropertyChanged only when the value actually changes.
    /// </summary>
    public string Text { get => _text; set { if (_text != value) { _text = value; N("Text"); } } }
    public bool Done { get => _done; set { if (_done != value) { _done = value; N("Done"); } } }
    public bool Pinned { get => _pinned; set { if (_pinned != value) { _pinned = value; N("Pinned"); } } }
    public bool InBody { get; set; }
    public int ColorIdx { get; set; }
    /// <summary>
    /// A new brush is built on every read. It is light gray when the task is not InBody, whatever
    /// the ColorIdx.
    /// </summary>
    [JsonIgnore] public Brush Dot => new SolidColorBrush(InBody ? ColorOf(ColorIdx) : Colors.LightGray);
    public event PropertyChangedEventHandler? PropertyChanged;
    void N(string p) => PropertyChanged?.Invoke(this, new(p));
    private string _text = "";
    private static readonly Color[] Palette =
    {
        Color.FromRgb(79, 107, 237), Color.FromRgb(229, 72, 77), Color.FromRgb(47, 158, 107),
        Color.FromRgb(217, 130, 43), Color.FromRgb(142, 78, 198), Color.FromRgb(14, 154, 167)
    };
}

public class Entry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Kind { get; set; } = "work";
    public string Title { get; set; } = "";
    public string Group { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.Today;
    public ObservableCollection<TaskItem> Tasks { get; set; } = new();
    public List<Guid> Links { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public Guid? ConnId { get; set; }
    public DateTime? DeletedAt { get; set; }
    public bool Pinned { get; set; }
    /// <summary>
    /// Loads lazily through Store.LoadBody on the first read and caches the result. A null result
    /// is loaded again on the next read. BodyIfLoaded reads only the cache, and DropBody clears it
    /// so the body reloads on demand.
    /// </summary>
    public string? Body { get => _body ??= Store.LoadBody(Id); set => _body = value; }
    [JsonIgnore] public string? BodyIfLoaded => _body;
    public void DropBody() => _body = null;
    public string Text { get; set; }
    private string? _body;
    /// <summary>
    /// Work entries show the date and title, for example "03-05 Standup"; every other kind shows
    /// only the title.
    /// </summary>
    public override string ToString() => Kind == "work" ? $"{Date:MM-dd} {Title}" : Title;
}

public class Launcher
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Kind { get; set; } = "app";
    public bool Admin { get; set; } = true;
}

/// <summary>
/// Root of the saved state: the entries, connections, launchers and trash, along with UI settings
/// such as open and pinned tabs and the collapsed sidebar.
/// </summary>
public class Data
{
    public List<Entry> Entries { get; set; } = new();
    public List<Conn> Conns { get; set; } = new();
    public List<Launcher> Launchers { get; set; } = new();
    public bool SampleSeeded { get; set; }
    public bool SamplePinned { get; set; }
    public bool LaunchersSeeded { get; set; }
    public double TaskHeight { get; set; }
    public bool SideCollapsed { get; set; }
    public string LaunchTab { get; set; } = "app";
    public Guid? LastTab { get; set; }
    public List<Guid> OpenTabs { get; set; } = new();
    public List<Guid> PinnedTabs { get; set; } = new();
    public List<Entry> Trash { get; set; } = new();
    public List<string> PinnedGroups { get; set; } = new();
}
