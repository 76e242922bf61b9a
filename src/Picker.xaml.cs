/*
 * A borderless modal chooser that filters as the user types. Show creates it over the owner and
 * blocks in ShowDialog. Every text change runs the source function on the current text and lists
 * up to 30 results, with the first selected. Up and Down move the selection, and Enter or a
 * double-click stores the selected PickItem in Result and closes. Escape or losing activation
 * closes with Result left null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WorkLog;

/// <summary>
/// 구분선 없는 타이핑 선택창.
/// </summary>
public class Picker : Window
{
    readonly TextBox _box;
    readonly ListBox _list;
    readonly Func<string, IEnumerable<PickItem>> _src;
    private PickItem? Result;

    private Picker(Window owner, string hint, Func<string, IEnumerable<PickItem>> src, string initial)
    {
        _src = src;
        Owner = owner;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Width = 580; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.Manual;
        // Placed by hand, centred horizontally over the owner and 110 units below its top, which
        // relies on the owner's ActualWidth already being laid out.
        Left = owner.Left + (owner.ActualWidth - Width) / 2; Top = owner.Top + 110;
        Background = Brushes.White; BorderBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD4, 0xDC)); BorderThickness = new Thickness(1);

        _box = new TextBox { FontSize = 16, Padding = new Thickness(12, 9, 12, 9), BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        _list = new ListBox { BorderThickness = new Thickness(0), MaxHeight = 380, Background = Brushes.Transparent };

        var panel = new DockPanel();
        panel.Children.Add(new TextBlock { Text = hint, Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(14, 10, 14, 0) });
        DockPanel.SetDock(panel.Children[0], Dock.Top);
        DockPanel.SetDock(_box, Dock.Top);
        panel.Children.Add(_box);
        var sep = new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(0xE4, 0xE6, 0xEB)) };
        DockPanel.SetDock(sep, Dock.Top); panel.Children.Add(sep);
        // The hint, box and separator dock to the top in the order added; the list, added last,
        // fills whatever height remains.
        panel.Children.Add(_list);
        Content = panel;

        // The initial text is set before the TextChanged handler is attached, so the first Fill
        // happens on Loaded rather than during construction.
        _box.Text = initial; _box.CaretIndex = initial.Length;
        _box.TextChanged += (_, _) => Fill();
        // PreviewKeyDown sees the keys before the TextBox does, and marking them handled stops Up
        // and Down from moving the caret and Enter from reaching the box.
        _box.PreviewKeyDown += (_, e) =>
        {
            // 한글 조합 중에는 Key가 ImeProcessed로 잡히므로 실제 키는 ImeProcessedKey
            var k = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            switch (k)
            {
                case Key.Down: Move(1); e.Handled = true; break;
                case Key.Up: Move(-1); e.Handled = true; break;
                case Key.Enter: Pick(); e.Handled = true; break;
                case Key.Escape: Done(); e.Handled = true; break;
            }
        };
        _list.MouseDoubleClick += (_, _) => Pick();
        Deactivated += (_, _) => Done();
        Loaded += (_, _) => { _box.Focus(); Fill(); };
    }

    private void Fill()
    {
        _list.Items.Clear();
        foreach (var it in _src(_box.Text).Take(30))
        {
            var sp = new StackPanel { Margin = new Thickness(4, 2, 4, 2) };
            sp.Children.Add(new TextBlock { Text = it.Label, FontSize = 14 });
            if (it.Sub != "") sp.Children.Add(new TextBlock { Text = it.Sub, Foreground = Brushes.Gray, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
            _list.Items.Add(new ListBoxItem { Content = sp, Tag = it });
        }
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private void Move(int d)
    {
        if (_list.Items.Count == 0) return;
        // Clamped at both ends: with five items, Down at index 4 stays at 4 and Up at index 0
        // stays at 0.
        _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + d, 0, _list.Items.Count - 1);
        _list.ScrollIntoView(_list.SelectedItem);
    }

    /// <summary>
    /// The flag makes closing happen once, so a later Escape, pick or deactivation after the window
    /// has begun closing does nothing.
    /// </summary>
    private void Done() { if (!_done) { _done = true; Close(); } }
    bool _done;

    private void Pick()
    {
        Result = (_list.SelectedItem as ListBoxItem)?.Tag as PickItem;
        Done();
    }

    public static PickItem? Show(Window owner, string hint, Func<string, IEnumerable<PickItem>> src, string initial = "")
    {
        var w = new Picker(owner, hint, src, initial);
        w.ShowDialog();
        return w.Result;
    }
}
