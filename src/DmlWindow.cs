/*
 * Hosts an editor for data-changing SQL that runs statements on one lazily opened database session
 * and leaves their effects uncommitted until the user commits or rolls back. RunClick splits the
 * text and warns about UPDATE or DELETE without WHERE. It then executes the statements in order on
 * a background thread, stopping at the first error. FinishClick ends the transaction, and
 * OnClosing settles any leftover changes and disposes the session. The fields _busy, _dirty and
 * _pending are shared by all handlers, and RunClick and FinishClick both end with UpdateUi so the
 * buttons and status line match them.
 */
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WorkLog;

/// <summary>
/// INSERT/UPDATE/DELETE 실행 창. 문장을 직접 수정해 다시 실행할 수 있고, 실행한 변경을 커밋하거나 롤백할 수 있습니다.
/// 같은 연결(매핑)을 공유하므로 카탈로그 트리와 세션이 겹치지 않습니다.
/// </summary>
public class DmlWindow : Window
{
    private readonly Conn _conn;
    /// <summary>
    /// Null until the first run opens it; once open it carries one transaction across runs and is
    /// disposed only in OnClosing.
    /// </summary>
    private DbSession? _session;

    private readonly TextBox _sql, _log;
    private readonly TextBlock _status;
    private readonly Button _run, _commit, _rollback, _copy, _close;
    /// <summary>
    /// Sums affected rows over every run since the last commit or rollback, e.g. runs affecting 3
    /// and 5 rows give 8; reset to 0 when the transaction ends.
    /// </summary>
    private long _pending;          // 아직 확정되지 않은 영향 행 합계
    /// <summary>
    /// Set by any run with at least one successful statement; it gates the commit and rollback
    /// buttons and the prompt shown on close.
    /// </summary>
    private bool _dirty;            // 커밋/롤백이 필요한지
    /// <summary>
    /// True while a background call is using the session; RunClick, FinishClick and OnClosing
    /// refuse to act while it is set.
    /// </summary>
    private bool _busy;

    public DmlWindow(Window owner, Conn conn, string title, string sql)
    {
        _conn = conn;
        Owner = owner;
        Title = title;
        Width = 860; Height = 680; MinWidth = 560; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _sql = new TextBox { AcceptsReturn = true, AcceptsTab = true,
            FontFamily = new FontFamily("Consolas, Malgun Gothic"), FontSize = 13,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(8), TextWrapping = TextWrapping.NoWrap };
        _log = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas, Malgun Gothic"),
            FontSize = 12, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(8),
            TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        _status = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

        _run = new Button { Content = "▶  실행", Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 0, 8, 0), ToolTip = "실행 (Ctrl+Enter) — 커밋하지 않습니다" };
        _commit = new Button { Content = "✔  커밋", Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 0, 8, 0), ToolTip = "실행한 변경을 DB 에 확정" };
        _rollback = new Button { Content = "↩  롤백", Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 0, 8, 0), ToolTip = "실행한 변경을 취소" };
        _copy = new Button { Content = "복사", Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 0), ToolTip = "문장을 클립보드로" };
        _close = new Button { Content = "닫기", Padding = new Thickness(16, 7, 16, 7), IsCancel = true };
        // Without the resource the run button keeps the default look.
        if (TryFindResource("PrimaryButton") is Style primary) _run.Style = primary;

        _sql.Text = sql;

        var hint = new TextBlock
        {
            Text = $"연결: {conn.Name}  ({conn.Provider})   ·   문장은 ; 로 구분하며 고쳐서 실행할 수 있습니다.",
            Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(2, 0, 0, 6),
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 8),
            Children = { _run, _commit, _rollback,
                new Border { Width = 14 }, _copy, _close },
        };

        // The editor and log rows split leftover height 3:2, so 500 spare pixels give the editor
        // 300 and the log 200, subject to their minimum heights.
        var grid = new Grid { Margin = new Thickness(14) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star), MinHeight = 120 });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star), MinHeight = 80 });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(hint, 0); Grid.SetRow(_sql, 1); Grid.SetRow(buttons, 2); Grid.SetRow(_log, 3); Grid.SetRow(_status, 4);
        grid.Children.Add(hint); grid.Children.Add(_sql); grid.Children.Add(buttons); grid.Children.Add(_log); grid.Children.Add(_status);
        Content = grid;

        _run.Click += (_, _) => RunClick();
        _commit.Click += (_, _) => FinishClick(commit: true);
        _rollback.Click += (_, _) => FinishClick(commit: false);
        // Passing true asks the clipboard to keep the text after this application exits; a
        // clipboard failure is shown on the status line instead of escaping the handler.
        _copy.Click += (_, _) => { try { Clipboard.SetDataObject(_sql.Text, true); _status.Text = "문장을 복사했습니다."; } catch (Exception ex) { _status.Text = "복사 실패: " + ex.Message; } };
        // Ctrl+Enter goes through the same RunClick, so its _busy guard also stops a second run
        // started from the keyboard.
        InputBindings.Add(new KeyBinding(new RelayCmd(RunClick), Key.Enter, ModifierKeys.Control));
        Closing += OnClosing;
        Loaded += (_, _) => _sql.Focus();
        // Puts the window in its idle state, with commit and rollback disabled because nothing is
        // pending.
        UpdateUi();
    }

    /// <summary>WHERE 없이 실행해도 될지 경고합니다. WHERE 가 없는 UPDATE/DELETE 는 테이블 전체를 바꿉니다.</summary>
    private async void RunClick()
    {
        if (_busy) return;
        var stmts = SqlSplit.Split(_sql.Text);
        if (stmts.Count == 0) { _status.Text = "실행할 문장이 없습니다."; return; }

        int noWhere = stmts.Count(s =>
            Regex.IsMatch(s, @"^\s*(--[^\n]*\n\s*|/\*.*?\*/\s*)*(update|delete)\b", RegexOptions.IgnoreCase | RegexOptions.Singleline) &&
            !Regex.IsMatch(s, @"\bwhere\b", RegexOptions.IgnoreCase));
        if (noWhere > 0 &&
            MessageBox.Show(this,
                $"WHERE 가 없는 UPDATE/DELETE 문장이 {noWhere}개 있습니다. 테이블 전체가 바뀝니다.\n그래도 실행할까요? (커밋하기 전에는 롤백할 수 있습니다)",
                "WHERE 없음", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        SetBusy(true);
        var sb = new StringBuilder($"── 실행 {DateTime.Now:HH:mm:ss}  ({stmts.Count}개 문장) ──\n");
        long total = 0; int okCount = 0; bool failed = false;
        try
        {
            // If opening throws, _session stays null, the outer catch logs the message, and the
            // next run tries to open again.
            _session ??= await Task.Run(() => DbSession.Open(_conn));     // 세션은 첫 실행에서만 연다
            // Copied to a local so the background lambda works with a non-null session and never
            // rereads the field.
            var ses = _session;
            var results = await Task.Run(() =>
            {
                var r = new List<(string sql, int rows, string error)>();
                foreach (var s in stmts)
                {
                    // Execute's return value is recorded as the affected row count, and the null
                    // error marks success for the loop below.
                    try { r.Add((s, ses.Execute(s), null!)); }
                    catch (Exception ex) { r.Add((s, 0, ex.Message)); break; }     // 오류가 나면 뒤 문장은 실행하지 않는다
                }
                return r;
            });
            for (int i = 0; i < results.Count; i++)
            {
                var (sql, rows, error) = results[i];
                if (error is null) { sb.Append($"✔ [{i + 1}] {Short(sql)}  →  {rows:N0}행\n"); total += rows; okCount++; }
                else { sb.Append($"✘ [{i + 1}] {Short(sql)}\n      오류: {error.Trim()}\n"); failed = true; }
            }
            // Because the loop stops at the first failure, fewer results than statements means
            // later ones were skipped; e.g. 5 statements failing at the second give 2 results and
            // 3 skipped.
            if (results.Count < stmts.Count)
                sb.Append($"   (오류로 나머지 {stmts.Count - results.Count}개 문장은 실행하지 않았습니다)\n");
            // Rows from statements that succeeded before a failure are still added here, and they
            // are cleared below if the rollback path is taken.
            _pending += total;
            if (okCount > 0) _dirty = true;

            // PostgreSQL(오라클은 문장 단위 원자성)은 오류가 나면 트랜잭션이 중단되어 이 실행의 성공 문장까지 함께 취소된다.
            // 그래서 실패하면 이 실행 전체를 자동 롤백하고, 안 그러면 커밋/롤백을 고르게 둔다.
            if (failed && _conn.Provider != "Oracle")
            {
                // Any provider other than "Oracle" takes this path; the rollback ends the whole
                // session transaction, so changes pending from earlier runs are discarded too,
                // which is why _pending is reset rather than reduced.
                await Task.Run(ses.Rollback);
                _pending = 0; _dirty = false; total = 0;
                sb.Append("   PostgreSQL 은 오류가 나면 이 트랜잭션을 계속 쓸 수 없어 앞서 실행한 변경까지 자동으로 롤백했습니다.\n");
            }
            else if (failed && okCount > 0)
                sb.Append("   오류 앞에서 실행된 문장은 아직 커밋되지 않았습니다. 커밋 또는 롤백을 선택하세요.\n");
            sb.Append($"   이번 실행 영향 행: {total:N0}\n");
        }
        catch (Exception ex)
        {
            sb.Append($"✘ 실행하지 못했습니다: {ex.Message.Trim()}\n");
        }
        finally { SetBusy(false); Append(sb.ToString()); UpdateUi(); }
    }

    /// <summary>커밋또는 롤백.</summary>
    private async void FinishClick(bool commit)
    {
        // Returns early when no run has left changes, so the disabled buttons are backed by this
        // check as well.
        if (_busy || _session is null || !_dirty) return;
        SetBusy(true);
        string line = "";
        try
        {
            var ses = _session;
            // Captured before the await so the log reports the count that was actually committed
            // or rolled back.
            var rows = _pending;
            await Task.Run(() => { if (commit) ses.Commit(); else ses.Rollback(); });
            line = commit
                ? $"✔ 커밋 완료 — {rows:N0}행이 DB 에 반영되었습니다.\n"
                : $"↩ 롤백 완료 — {rows:N0}행의 변경을 취소했습니다.\n";
            // Reset only after success; on failure the flags remain set, which keeps commit and
            // rollback available for another try.
            _pending = 0; _dirty = false;
        }
        catch (Exception ex) { line = $"✘ {(commit ? "커밋" : "롤백")}하지 못했습니다: {ex.Message.Trim()}\n"; }
        finally { SetBusy(false); Append($"── {(commit ? "커밋" : "롤백")} {DateTime.Now:HH:mm:ss} ──\n{line}"); UpdateUi(); }
    }

    /// <summary>닫을 때 커밋하지 않은 변경이 있으면 커밋할지 롤백할지 묻고 마무리합니다.</summary>
    private void OnClosing(object? s, CancelEventArgs e)
    {
        if (_busy) { e.Cancel = true; return; }        // 실행 중에는 닫지 않는다 (세션 자원을 양쪽에서 쓰는 것을 막음)
        if (_dirty)
        {
            var r = MessageBox.Show(this,
                $"커밋하지 않은 변경({_pending:N0}행)이 있습니다.\n\n예 = 커밋하고 닫기\n아니요 = 롤백하고 닫기\n취소 = 닫지 않음",
                "커밋하지 않음", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            if (r == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            // Any answer other than Yes or Cancel rolls back; these calls run synchronously
            // because e.Cancel must be decided before the handler returns.
            try { if (r == MessageBoxResult.Yes) _session?.Commit(); else _session?.Rollback(); _dirty = false; }
            catch (Exception ex) { MessageBox.Show(this, "커밋하지 못했습니다: " + ex.Message, "커밋 실패"); e.Cancel = true; return; }
        }
        // Reached on a plain close or after a successful commit or rollback; if no run ever opened
        // a session there is nothing to dispose.
        _session?.Dispose(); _session = null;
    }

    /// <summary>실행 중에는 버튼을 잠가 수동으로 두 번 실행하거나 커밋과 겹치지 않게 합니다.</summary>
    private void SetBusy(bool b)
    {
        _busy = b;
        _run.IsEnabled = !b;
        UpdateUi();
    }

    /// <summary>버튼 활성화와 상태 문구를 최종 상태로 맞춥니다.</summary>
    private void UpdateUi()
    {
        // The status text ranks busy above dirty and dirty above idle.
        _commit.IsEnabled = _dirty && !_busy;
        _rollback.IsEnabled = _dirty && !_busy;
        _run.IsEnabled = !_busy;
        if (_busy) { _status.Text = "실행 중…"; _status.Foreground = Brushes.Gray; return; }
        if (_dirty)
        {
            _status.Text = $"⚠ 아직 커밋하지 않았습니다 — 영향 행 합계 {_pending:N0}행. [커밋]을 눌러야 DB 에 반영되고, [롤백]으로 취소할 수 있습니다.";
            _status.Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0x4E, 0x0E));
        }
        else
        {
            _status.Text = "대기 중 — 확정하지 않은 변경이 없습니다.";
            _status.Foreground = Brushes.Gray;
        }
    }

    /// <summary>실행 이력에 이어 붙이고 맨 아래로 스크롤합니다.</summary>
    private void Append(string text) { _log.AppendText(text); _log.ScrollToEnd(); }
    private static string Short(string sql)
    {
        // E.g. "UPDATE t\n  SET a=1 -- note\n WHERE id=2" becomes "UPDATE t SET a=1 WHERE id=2";
        // block comments are kept.
        var one = Regex.Replace(Regex.Replace(sql, @"--[^\n]*", ""), @"\s+", " ").Trim();   // 한 줄 요약은 주석을 지우고 공백을 한 칸으로 줄인다
        // Texts of 90 characters or fewer are kept whole; longer ones are cut to the first 90
        // characters plus an ellipsis.
        return one.Length <= 90 ? one : one[..90] + "…";
    }

    /// <summary>
    /// Minimal command that lets the KeyBinding call a plain method; CanExecute is always true, so
    /// CanExecuteChanged stores no handlers because availability never changes.
    /// </summary>
    private sealed class RelayCmd : ICommand
    {
        private readonly Action _a; public RelayCmd(Action a) { _a = a; }
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? p) => true;
        public void Execute(object? p) => _a();
    }
}
