/*
 * Handles four jobs: reordering and closing editor tabs, reordering the task checklist, regrouping
 * notes in the tree by drag and drop, and building UPDATE/DELETE statements from a query result
 * grid. The tab methods change `_tabs` (and `_data.PinnedTabs`), then call `RebuildTabs` or
 * `Show`. Closing the current tab first stops `_save` and needs `TrySave` to succeed. Both drag
 * features use a pair of fields, an armed item and a start point. A press sets them, a release
 * clears them, and a move past the system drag distance starts the drag. `ComposeDml` guesses the
 * table from `_lastSql` and looks up its primary key through `FindPk`. It then writes one
 * statement per selected row.
 */
using Microsoft.Data.Sqlite;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using PoorMansTSqlFormatterRedux;
using WorkLog.Util;
using Microsoft.Win32;
using System.Data;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace WorkLog
{
    public partial class MainWindow : Window
    {
        // ── tab reordering ──────────────────────────────────────────────
        Entry? DraggedTab(DragEventArgs ev) =>
            ev.Data.GetDataPresent(TabDragFormat) && ev.Data.GetData(TabDragFormat) is string id
                ? _tabs.FirstOrDefault(t => t.Id.ToString() == id) : null;

        /// <summary>
        /// Subtracting the wheel delta moves the strip right when the wheel turns down (negative
        /// delta). Setting `Handled` keeps an outer scroller from also reacting.
        /// </summary>
        void TabScroll_Wheel(object s, MouseWheelEventArgs e) { TabScroll.ScrollToHorizontalOffset(TabScroll.HorizontalOffset - e.Delta); e.Handled = true; }

        void CycleTab(int d)                          // Ctrl+PageDown/PageUp — wraps around
        {
            if (_tabs.Count < 2 || _cur == null) return;
            // Adding `Count` before the modulo keeps the index non-negative. With 3 tabs at index
            // 0 and d = -1, (0 - 1 + 3) % 3 = 2, the last tab.
            Show(_tabs[(_tabs.IndexOf(_cur) + d + _tabs.Count) % _tabs.Count]);
        }

        void TogglePinTab(Entry e)                    // pin/unpin from the tab's context menu
        {
            // `Remove` returns false when the id was not pinned, so one call toggles: a present id
            // is removed and an absent id is added.
            if (!_data.PinnedTabs.Remove(e.Id)) _data.PinnedTabs.Add(e.Id);
            RebuildTabs();                            // keeps the current page selected
        }

        void ReorderTab(Entry src, Entry target, bool after)    // drop the tab src next to target
        {
            // Without this check, `src` would already be gone after `Remove`, and
            // `IndexOf(target)` would return -1.
            if (src == target) return;
            _tabs.Remove(src);
            // The target's index is read after `src` is removed. So when `src` sat before the
            // target, the shifted index still places `src` right beside it.
            _tabs.Insert(_tabs.IndexOf(target) + (after ? 1 : 0), src);
            RebuildTabs();                                      // keeps the current page selected
        }

        void MoveTabBy(Entry e, int d)                // Alt+Left/Right — swap with the tab to the side
        {
            int i = _tabs.IndexOf(e), j = i + d;
            // Nothing happens at either end of the bar. A tab also only trades places with a
            // neighbour that has the same pinned state.
            if (i < 0 || j < 0 || j >= _tabs.Count || IsPinnedTab(_tabs[j]) != IsPinnedTab(e)) return;
            _tabs[i] = _tabs[j]; _tabs[j] = e;
            RebuildTabs();
        }

        // Closing a tab only removes it from the tab bar; the page itself stays.
        // Pinned tabs (📌) close only when forced.
        void CloseTab(Entry e, bool show = true, bool force = false)
        {
            if (!force && IsPinnedTab(e)) return;
            int i = _tabs.IndexOf(e); if (i < 0) return;
            bool wasCur = ReferenceEquals(e, _cur);
            // `_save` is stopped before the explicit save. If `TrySave` fails, the method returns
            // before anything is removed, so the tab stays open.
            if (wasCur) { _save.Stop(); if (!TrySave()) return; }      // keep the page if its save failed
            // The id also leaves `PinnedTabs`, so the pin set holds no id for a tab that is no
            // longer in the bar.
            _tabs.RemoveAt(i); _data.PinnedTabs.Remove(e.Id);
            if (!show) return;                            // bulk closes show one page at the end
            // Closing a background tab leaves the shown page alone and only redraws the bar.
            if (!wasCur) { RebuildTabs(); return; }
            // `Math.Min` picks the tab that slid into the closed slot, or the new last tab.
            // Closing index 2 of 3 leaves 2 tabs and shows index 1.
            if (_tabs.Count > 0) Show(_tabs[Math.Min(i, _tabs.Count - 1)]);
            else CloseAllDone();
        }

        void CloseTabs(IEnumerable<Entry> targets)    // batch close; shows at most one page at the end
        {
            // The targets are materialised before any close, because callers pass lazy queries
            // over `_tabs`, which `CloseTab` changes.
            var list = targets.ToList();
            // This is checked before closing, since the loop removes `_cur` from `_tabs`.
            bool wasCur = _cur != null && list.Contains(_cur);
            // `force` lets pinned tabs in the list close too; callers leave out pinned tabs
            // themselves when needed. `show: false` avoids switching pages once per tab.
            foreach (var t in list) CloseTab(t, show: false, force: true);
            if (!wasCur) { RebuildTabs(); return; }
            // After a batch close that took the current page, the first remaining tab is shown.
            if (_tabs.Count > 0) Show(_tabs[0]);
            else CloseAllDone();
        }

        void CloseUnpinnedTabs() => CloseTabs(_tabs.Where(t => !IsPinnedTab(t)));
        void CloseOtherTabs(Entry keep)
        {
            CloseTabs(_tabs.Where(t => !ReferenceEquals(t, keep) && !IsPinnedTab(t)));
            // If the current page was pinned or had been closed, `keep` is shown afterwards, as
            // long as it is still in the bar.
            if (!ReferenceEquals(keep, _cur) && _tabs.Contains(keep)) Show(keep);
        }
        void CloseAllTabs() => CloseTabs(_tabs.ToList());

        // The current page has left the tab bar → save and clear the editor.
        void CloseAllDone()
        {
            // `Refresh(null)` runs only when `_cur` is no longer in the bar, after saving and
            // clearing the editor.
            if (_cur != null && !_tabs.Contains(_cur)) { SaveAll(); ClearEditor(); Refresh(null); }
            RebuildTabs();
        }

        // ── task checklist ──────────────────────────────────────────────
        // Grip drag → manual height. Grip double-click → back to auto.
        void ApplyTaskArea()
        {
            // Does nothing until all three elements exist.
            if (TaskSplit == null || TaskRow == null || TaskList == null) return;
            bool show = TaskPanel.Visibility == Visibility.Visible && TaskExpander.IsExpanded;
            TaskSplit.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // A `TaskHeight` below 70 (0 after a double-click reset) means auto mode. 70 is also
            // the smallest manual row height.
            if (show && _data.TaskHeight >= 70)                  // manual mode
            { TaskRow.MinHeight = 70; TaskRow.Height = new GridLength(_data.TaskHeight);
              TaskList.MaxHeight = double.PositiveInfinity; }
            else
            { TaskRow.MinHeight = 0; TaskRow.Height = GridLength.Auto;
              TaskList.MaxHeight = 96; }                      // auto mode: capped height, the rest scrolls
        }
        void TaskExpander_Changed(object s, RoutedEventArgs e) => ApplyTaskArea();

        /// <summary>
        /// Drag events that arrive within 800 ms of a double-click reset count as part of that
        /// reset, not as a manual resize.
        /// </summary>
        bool JustReset() => (DateTime.UtcNow - _taskResetAt).TotalMilliseconds < 800;

        void TaskSplit_DragStarted(object s, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            if (JustReset()) return;
            // While dragging, the list's cap is lifted and the row gets the manual minimum. The
            // completed drag therefore reads a height of at least 70, which `ApplyTaskArea` treats
            // as manual.
            TaskList.MaxHeight = double.PositiveInfinity;             // free hand while dragging
            TaskRow.MinHeight = 70;
        }
        void TaskSplit_DragCompleted(object s, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (JustReset()) { ApplyTaskArea(); return; }             // reset: the double-click already decided
            // The rounded actual height becomes the stored manual height.
            _data.TaskHeight = Math.Round(TaskRow.ActualHeight);
            ApplyTaskArea();
        }
        void TaskSplit_DoubleClick(object s, MouseButtonEventArgs e)
        {
            // The handler sees every press; only the second click of a double-click resets the
            // height.
            if (e.ClickCount != 2) return;
            _taskResetAt = DateTime.UtcNow;
            _data.TaskHeight = 0;
            ApplyTaskArea();
        }

        void MoveTask(TaskItem t, int newIndex)        // index across the whole list; the pin zone rules decide the rest
        {
            if (_cur == null) return;
            var tasks = _cur.Tasks;
            int old = tasks.IndexOf(t);
            int np = tasks.Count(x => x.Pinned);
            // Pinned tasks are clamped to [0, np-1] and unpinned tasks to [np, Count-1]. With 5
            // tasks and 2 pinned, an unpinned task asked for -5 goes to 2, and a pinned task asked
            // for 10 goes to 1.
            newIndex = t.Pinned ? Math.Clamp(newIndex, 0, Math.Max(0, np - 1))
                                : Math.Clamp(newIndex, Math.Min(np, tasks.Count - 1), tasks.Count - 1);
            // Returns when the task is not in the current page's list, or when the clamped index
            // equals its current one.
            if (old < 0 || old == newIndex) return;
            tasks.Move(old, newIndex);
            TaskList.SelectedItem = t; TaskList.ScrollIntoView(t);
            // Marks the page as changed so the reorder gets saved.
            Dirty();
        }
        void MoveSelectedTask(int d)
        {
            if (_cur == null || TaskList.SelectedItem is not TaskItem t) return;
            MoveTask(t, _cur.Tasks.IndexOf(t) + d);
        }
        void TogglePinTask(TaskItem t)
        {
            if (_cur == null) return;
            var tasks = _cur.Tasks; int old = tasks.IndexOf(t); if (old < 0) return;
            t.Pinned = !t.Pinned;                        // becoming pinned → join the top group; unpinning → first unpinned slot
            int np = tasks.Count(x => x.Pinned);
            // After the flip, `np` counts `t` only if it is now pinned. So np-1 is the last pinned
            // slot, and np is the first slot after the remaining pinned ones. Unpinning index 0 of
            // 3 pinned gives np = 2, and the task moves to 2.
            tasks.Move(old, t.Pinned ? np - 1 : np);
            TaskList.SelectedItem = t; TaskList.ScrollIntoView(t);
            Dirty();
        }
        void TaskPin_Click(object s, RoutedEventArgs e) { if (TaskList.SelectedItem is TaskItem t) TogglePinTask(t); }
        void TaskUp_Click(object s, RoutedEventArgs e) => MoveSelectedTask(-1);
        void TaskDown_Click(object s, RoutedEventArgs e) => MoveSelectedTask(+1);
        /// <summary>
        /// Half of the int range is used so that adding the current index in `MoveSelectedTask`
        /// cannot overflow. `MoveTask`'s clamp turns it into the top or bottom of the task's zone.
        /// </summary>
        void TaskTop_Click(object s, RoutedEventArgs e) => MoveSelectedTask(int.MinValue / 2);
        void TaskBottom_Click(object s, RoutedEventArgs e) => MoveSelectedTask(int.MaxValue / 2);

        // Drag a row and drop it on another to reorder (needed to put a row at the very bottom);
        // the ▼▲ arrows remain for keyboard reordering.
        void InitTaskDrag()
        {
            TaskList.AllowDrop = true;
            TaskList.PreviewMouseLeftButtonDown += (_, e) => {   // arm only when the press is on a row (not the checkbox)
                // The start point is recorded on every press, but only a press the condition
                // accepts arms a drag.
                _taskDragItem = e.OriginalSource is DependencyObject o && Up<CheckBox>(o) == null ? TaskAt(e.OriginalSource) : null;
                _taskDragStart = e.GetPosition(null); };
            TaskList.PreviewMouseLeftButtonUp += (_, _) => { _taskDragItem = null; _taskDragStart = null; };
            TaskList.PreviewMouseMove += (_, e) => {
                if (e.LeftButton != MouseButtonState.Pressed || _taskDragItem is not { } t || _taskDragStart is not { } s) return;
                var p = e.GetPosition(null);
                // The drag starts only once the pointer has moved at least the system minimum on
                // one axis.
                if (Math.Abs(p.X - s.X) < SystemParameters.MinimumHorizontalDragDistance
                 && Math.Abs(p.Y - s.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // Both fields are cleared before `DoDragDrop`, which blocks until the drop. This
                // keeps a later move from starting a second drag.
                _taskDragItem = null; _taskDragStart = null;
                // The `TaskItem` object itself is carried, and the Drop handler reads it back by
                // type.
                DragDrop.DoDragDrop(TaskList, new DataObject(TaskDragFormat, t), DragDropEffects.Move);
            };
            TaskList.DragOver += (_, e) => {
                // Only task drags show the move cursor; any other data is refused.
                e.Effects = e.Data.GetDataPresent(TaskDragFormat) ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;
            };
            TaskList.Drop += (_, e) => {
                if (_cur == null || e.Data.GetData(TaskDragFormat) is not TaskItem t) return;
                var target = TaskAt(e.OriginalSource);
                // A drop below the last row finds no item and targets `Count - 1`. `MoveTask` then
                // clamps that into the task's zone.
                MoveTask(t, target != null ? _cur.Tasks.IndexOf(target) : _cur.Tasks.Count - 1);
                e.Handled = true;
            };
        }
        TaskItem? TaskAt(object source)
        {
            // `ContainerFromElement` climbs from the hit element to its `ListBoxItem`, which maps
            // back to the bound `TaskItem`.
            if (source is DependencyObject d && ItemsControl.ContainerFromElement(TaskList, d) is ListBoxItem li)
                return TaskList.ItemContainerGenerator.ItemFromContainer(li) as TaskItem;
            return null;
        }

        // ── note reordering / regrouping by dragging ────────────────────
        void InitTreeDrag()
        {
            InfoTree.AllowDrop = true;
            InfoTree.PreviewMouseLeftButtonDown += (_, e) => {     // arm only when the press is on a note item
                // Group headers carry a string tag, so only a press on a note (an `Entry` tag)
                // arms a drag.
                _noteDragEntry = TreeItemAt(e.OriginalSource)?.Tag as Entry; _noteDragStart = e.GetPosition(null); };
            InfoTree.PreviewMouseLeftButtonUp += (_, _) => { _noteDragEntry = null; _noteDragStart = null; };
            InfoTree.PreviewMouseMove += (_, e) => {
                if (e.LeftButton != MouseButtonState.Pressed || _noteDragEntry is not { } n || _noteDragStart is not { } s) return;
                var p = e.GetPosition(null);
                if (Math.Abs(p.X - s.X) < SystemParameters.MinimumHorizontalDragDistance
                 && Math.Abs(p.Y - s.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                _noteDragEntry = null; _noteDragStart = null;
                // The note's id travels as a string. `DraggedNote` resolves it back and accepts
                // only entries of kind "info".
                DragDrop.DoDragDrop(InfoTree, new DataObject(NoteDragFormat, n.Id.ToString()), DragDropEffects.Move);
                // `DoDragDrop` has returned here, whether the drag ended in a drop or was
                // cancelled.
                ClearDropMark();                       // the drag is over; no highlight may stay behind
            };
            InfoTree.DragOver += (_, e) => {
                // The mark is cleared on every `DragOver`, so the highlight follows the pointer
                // from group to group.
                ClearDropMark();
                var n = DraggedNote(e);
                // A drop is allowed only on a group different from the note's current one.
                if (n != null && DropGroupAt(e.OriginalSource, out var item) is { } g && g != n.Group)
                {
                    e.Effects = DragDropEffects.Move;
                    // The ungrouped area ("") has no header to highlight.
                    if (g != "" && GroupHeaderOf(item) is { } header)     // marks the group the drop lands on
                    { _dropMark = header; header.Background = new SolidColorBrush(Color.FromArgb(0x99, 0xF2, 0x6A, 0x21));
                      header.Foreground = Brushes.White; }
                }
                else e.Effects = DragDropEffects.None;
                e.Handled = true;
            };
            InfoTree.DragLeave += (_, _) => ClearDropMark();
            InfoTree.Drop += (_, e) => {
                ClearDropMark();
                var n = DraggedNote(e);
                if (n != null && DropGroupAt(e.OriginalSource, out var _) is { } g && g != n.Group) MoveNoteToGroup(n, g);
                e.Handled = true;
            };
        }
        Entry? DraggedNote(DragEventArgs e) => e.Data.GetDataPresent(NoteDragFormat) && e.Data.GetData(NoteDragFormat) is string id
            ? _data.Entries.FirstOrDefault(x => x.Id.ToString() == id && x.Kind == "info") : null;
        void ClearDropMark()
        {
            if (_dropMark == null) return;
            _dropMark.ClearValue(TextBlock.BackgroundProperty); _dropMark.ClearValue(TextBlock.ForegroundProperty);
            _dropMark = null;
        }
        TreeViewItem? TreeItemAt(object source)
        {
            // Climbs visual parents, and uses logical parents for elements that are not visuals,
            // until a `TreeViewItem` is found.
            for (var o = source as DependencyObject; o != null; o = o is Visual || o is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
                if (o is TreeViewItem tvi) return tvi;
            return null;
        }
        string? DropGroupAt(object source, out TreeViewItem? item)     // destination: group name ("" = ungrouped area)
        {
            item = TreeItemAt(source);
            // A string tag is a group header, and an `Entry` tag yields that note's group.
            // Anything else, including no item, means the ungrouped area.
            return item?.Tag switch { string g => g, Entry e => e.Group, _ => "" };
        }
        TextBlock? GroupHeaderOf(TreeViewItem? item)                    // header TextBlock of the group containing item
        {
            // For a note item, its parent container is the group item. A note at the root has a
            // `TreeView` parent, so the cast gives null and nothing is highlighted.
            var gi = item?.Tag is string ? item : ItemsControl.ItemsControlFromItemContainer(item) as TreeViewItem;
            return gi?.Tag is string ? gi.Header as TextBlock : null;
        }
        void MoveNoteToGroup(Entry n, string group)
        {
            n.Group = group;
            // The regrouping is saved at once, and the view is then refreshed with the moved note
            // passed to `Refresh`.
            Store.Save(_data);
            Refresh(n);
        }

        // ── result grid ────────────────────────────────────────────────
        void ResultGrid_RightDown(object s, MouseButtonEventArgs e)
        {
            try
            {
                _ctxColumn = null;
                // Climbs to the clicked `DataGridCell` and remembers its column for the
                // single-cell update. Right-clicking an unselected cell replaces the selection
                // with that cell. Right-clicking inside the selection keeps it, so a multi-row
                // statement still covers every selected row.
                for (var o = e.OriginalSource as DependencyObject; o != null; o = o is Visual || o is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
                    if (o is DataGridCell c)
                    { _ctxColumn = c.Column; var ci = new DataGridCellInfo(c); if (!ResultGrid.SelectedCells.Contains(ci)) { ResultGrid.SelectedCells.Clear(); ResultGrid.SelectedCells.Add(ci); } break; }
            }
            catch { }
        }

        enum DmlKind { UpdateRow, UpdateCell, Delete }
        void ResultUpdateRow_Click(object s, RoutedEventArgs e) => BuildDml(DmlKind.UpdateRow);
        void ResultUpdateCell_Click(object s, RoutedEventArgs e) => BuildDml(DmlKind.UpdateCell);
        void ResultDelete_Click(object s, RoutedEventArgs e) => BuildDml(DmlKind.Delete);

        // Opens the generated statement in a review window — never auto-executes or saves.
        async void BuildDml(DmlKind kind)
        {
            try
            {
                // A null result means `ComposeDml` already showed a message or the user cancelled.
                if (await ComposeDml(kind) is { } t) new DmlWindow(this, t.Conn, t.Title, t.Sql).ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show("쿼리를 만들지 못했습니다." + Environment.NewLine + Environment.NewLine + ex.Message); }
        }
        // SELECT result + selected cells → UPDATE/DELETE per distinct row (WHERE = primary key looked up in DB metadata,
        // or the first column when the key is not found). null = nothing done (already explained in a dialog, or cancelled).
        async Task<(string Title, string Sql, Conn Conn)?> ComposeDml(DmlKind kind)
        {
            if (ResultGrid.ItemsSource is not DataView dv || dv.Table == null) return null;
            // `_lastConn` wins over the combo box, so the statement targets the connection that
            // produced the result.
            var conn = _lastConn ?? ConnBox.SelectedItem as Conn;
            if (conn == null) { MessageBox.Show("실행할 DB 연결이 없습니다. 쿼리를 먼저 실행하세요."); return null; }
            string verb = kind == DmlKind.Delete ? "DELETE" : "UPDATE";
            var rows = SelectedRows();
            if (rows.Count == 0) { MessageBox.Show(verb + " 할 행의 셀을 선택하세요."); return null; }
            var colNames = dv.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            string? setOnly = null;
            if (kind == DmlKind.UpdateCell)                           // change just one column
            {
                // The column's `SortMemberPath` is used as the result column name and must match a
                // column in the table.
                setOnly = _ctxColumn?.SortMemberPath;
                if (setOnly == null || !colNames.Contains(setOnly)) { MessageBox.Show("값을 고칠 셀 위에서 우클릭하세요."); return null; }
            }
            string provider = conn.Provider;
            // The table comes from the last executed SQL text. When the guess is missing or
            // ambiguous, the user is asked, with the guess pre-filled.
            var table = GuessTable(_lastSql, out bool ambiguous);
            if (table == null || ambiguous)
            {
                table = Ask(verb + " 할 테이블 이름" + (ambiguous ? "  (여러 테이블이 섞인 쿼리입니다)" : ""), table ?? "");
                if (string.IsNullOrWhiteSpace(table)) return null;
            }
            var pk = await FindPk(table!, provider);
            // Key names are matched case-insensitively and mapped to the grid's own spelling. For
            // example, a key found as `EMP_ID` becomes `emp_id` if the result uses that.
            var keys = pk.Where(k => colNames.Contains(k, StringComparer.OrdinalIgnoreCase))
                         .Select(k => colNames.First(c => c.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList();
            string? note = null;
            // If any key column is missing from the result, the first result column is used alone,
            // and a SQL comment is written at the top of the text.
            if (pk.Count == 0 || keys.Count != pk.Count)
            { keys = new List<string> { colNames[0] };
              note = pk.Count == 0 ? $"-- 기본키를 찾지 못해 첫 컬럼({colNames[0]})을 조건으로 썼습니다. 실행 전에 WHERE 를 확인하세요."
                                   : $"-- 기본키({string.Join(", ", pk)}) 일부가 결과에 없어 첫 컬럼({colNames[0]})을 조건으로 썼습니다. 실행 전에 WHERE 를 확인하세요."; }
            var sets = kind == DmlKind.UpdateCell ? new List<string> { setOnly! }
                     : colNames.Where(c => !keys.Contains(c)).ToList();
            if (kind != DmlKind.Delete && sets.Count == 0)
            { MessageBox.Show("고칠 컬럼이 없습니다(모든 컬럼이 조건 컬럼입니다)."); return null; }

            string nl = Environment.NewLine;
            var b = new StringBuilder();
            if (note != null) b.Append(note).Append(nl);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (i > 0) b.Append(nl);
                if (kind == DmlKind.Delete) b.Append("DELETE FROM ").Append(table).Append(nl);
                else
                {
                    b.Append("UPDATE ").Append(table).Append(nl);
                    b.Append("   SET ").Append(string.Join("," + nl + "       ", sets.Select(c => Ident(c, provider) + " = " + Lit(row[c], provider)))).Append(nl);
                }
                // A null key value becomes `IS NULL`, because `= NULL` matches no row in SQL.
                b.Append(" WHERE ").Append(string.Join(nl + "   AND ", keys.Select(k => row[k] is DBNull || row[k] == null
                    ? Ident(k, provider) + " IS NULL" : Ident(k, provider) + " = " + Lit(row[k], provider)))).Append(';').Append(nl);
            }
            // `TrimEnd` drops the trailing newline. The title shows the verb, the table and the
            // row count.
            return ($"{verb} 쿼리 — {table} ({rows.Count:N0}행)", b.ToString().TrimEnd(), conn);
        }
        // Table name from the 'from' clause — ambiguous when multiple tables are used / joined (leave it to the user).
        static string? GuessTable(string sql, out bool ambiguous)
        {
            // Matches `from` followed by a bare or double-quoted name with an optional schema
            // prefix. Group 2 catches a comma right after it, as in `from emp e, dept d`. In that
            // case "e" follows the name, so the comma is not caught here; the name itself must be
            // followed by a comma.
            var m = System.Text.RegularExpressions.Regex.Matches(sql, @"\bfrom\s+((?:[A-Za-z_][\w$#]*|""[^""]+"")(?:\.(?:[A-Za-z_][\w$#]*|""[^""]+""))?)(\s*,)?",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Any count of `from` other than one (subqueries included), a comma after the first
            // name, or any `join` makes the guess ambiguous. The first match is still returned as
            // a suggestion.
            ambiguous = m.Count != 1 || m[0].Groups[2].Success
                        || System.Text.RegularExpressions.Regex.IsMatch(sql, @"\bjoin\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Count > 0 ? m[0].Groups[1].Value : null;
        }
        // Primary key columns from the DB metadata (Oracle: all_cons_columns, Postgres: pg_index).
        async Task<List<string>> FindPk(string table, string provider)
        {
            // Resolves the connection the same way as `ComposeDml`; without one there is no key.
            var conn = _lastConn ?? ConnBox.SelectedItem as Conn;
            if (conn == null) return new List<string>();
            try
            {
                string sql;
                if (provider == "Oracle")
                {
                    // Quotes are stripped and the last dotted part is the table. It is upper-cased
                    // to match how Oracle stores unquoted names, and single quotes are doubled for
                    // the literal.
                    var parts = table.Replace("\"", "").Split('.');
                    string t = parts[^1].ToUpperInvariant().Replace("'", "''");
                    // An unqualified name means the current schema's table when it has one, so a
                    // namesake in another schema adds no key columns.
                    string o = parts.Length > 1 ? " and c.owner = upper('" + parts[0].Replace("'", "''") + "')"
                        : " and (c.owner = sys_context('USERENV', 'CURRENT_SCHEMA') or not exists (select 1 from all_tables x where x.owner = sys_context('USERENV', 'CURRENT_SCHEMA') and x.table_name = c.table_name))";
                    sql = $"select cc.column_name from all_constraints c join all_cons_columns cc on cc.owner = c.owner and cc.constraint_name = c.constraint_name " +
                          $"where c.constraint_type = 'P' and c.table_name = '{t}'{o} order by cc.position";
                }
                else
                    sql = "select a.attname from pg_index i join pg_attribute a on a.attrelid = i.indrelid and a.attnum = any(i.indkey) " +
                          "where i.indrelid = '" + table.Replace("'", "''") + "'::regclass and i.indisprimary order by a.attnum";
                // Blank names are dropped. Any exception here yields an empty key list, and
                // `ComposeDml` falls back to the first column.
                return (await Db.QueryAsync(conn, sql, default, 100000)).Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? "").Where(x => x != "").ToList();
            }
            catch { return new List<string>(); }   // metadata not accessible (e.g. permission) → fallback note
        }
    }
}
