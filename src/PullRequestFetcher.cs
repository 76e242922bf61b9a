using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace WorkLog;

/// <summary>gh CLI 로 작성 PR을 수집하고 본문을 정적 규칙으로 요약한다(LLM 불사용).</summary>
public static class PullRequestFetcher
{
    // gh 를 실행해 표준출력을 JSON 으로 파싱한다. 실패하면 stderr 내용을 메시지로 예외를 던진다.
    private static async Task<JsonElement> Gh(string args)
    {
        // Standard error is redirected so its text can become the exception message when gh exits
        // with a nonzero code.
        var psi = new ProcessStartInfo("gh", args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8 };
        using var p = Process.Start(psi) ?? throw new Exception("gh 실행 실패");
        // Both streams are read concurrently before waiting for exit; reading one after the other
        // can stall once the unread pipe buffer fills.
        var outT = p.StandardOutput.ReadToEndAsync(); var errT = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new Exception(await errT);
        // Clone lets the root element outlive the JsonDocument, which is never disposed here.
        return JsonDocument.Parse(await outT).RootElement.Clone();
    }

    /// <summary>그날 로그인된 계정으로 생성된 PR — 리포지토리 무관(author=@me + created 날짜필터, merged 여부는 별도 조회로 판정)</summary>
    public static async Task<List<PullRequest>> FetchAsync(DateTime date)
    {
        // The same search string feeds both calls, so the merged set is drawn from the same day,
        // author and 100-result cap as the full list.
        var q = $"search prs --author @me --created {date:yyyy-MM-dd} --limit 100";
        var all = await Gh(q + " --json number,title,url,state,isDraft,body,labels,repository");
        // Merged state comes from a second query keyed by URL; a PR missing from this set falls
        // through to the draft, open and closed checks.
        var merged = (await Gh(q + " --merged --json url")).EnumerateArray().Select(e => e.GetProperty("url").GetString()).ToHashSet();
        return all.EnumerateArray().Select(e =>
        {
            string url = e.GetProperty("url").GetString() ?? "";
            // Precedence is Merged, then Draft, then open state; any state other than "open"
            // counts as Closed.
            string st = merged.Contains(url) ? "Merged" : (e.GetProperty("isDraft").GetBoolean() ? "Draft" : (e.GetProperty("state").GetString() == "open" ? "Open" : "Closed"));
            var repo = e.GetProperty("repository").GetProperty("nameWithOwner").GetString() ?? "";
            int num = e.GetProperty("number").GetInt32();
            string title = e.GetProperty("title").GetString() ?? "";
            return new PullRequest(repo, num, title, st, url, Summarize(e.GetProperty("body").GetString()), e.GetProperty("labels").EnumerateArray().Select(l => l.GetProperty("name").GetString() ?? "").ToArray());
        }).ToList();
    }

    // 정적 요약 — 제목만으로는 보이지 않는 "무엇을 왜 변경했는지"를 본문에서 뽑는다.
    //   HTML 주석/제목·이미지·구분선/체크리스트를 제거하고 의미 있는 줄을 앞에서 최대 3줄·최대 200자로 잘라 " / "로 잇는다.
    public static string Summarize(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return "";
        // Singleline lets an HTML comment that spans several lines be removed as one match.
        body = System.Text.RegularExpressions.Regex.Replace(body, @"<!--.*?-->", "", System.Text.RegularExpressions.RegexOptions.Singleline);
        // Headings, images, checklist items and lines starting with "---" are dropped before the
        // first three remaining lines are taken.
        var lines = body.Split('\n').Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith('#') && !l.StartsWith("![")
            && !System.Text.RegularExpressions.Regex.IsMatch(l, @"^[-*]\s*\[[ xX]\]") && !l.StartsWith("---")).Take(3)
            .Select(l => System.Text.RegularExpressions.Regex.Replace(l, @"^[-*]\s+", ""));
        var s = string.Join(" / ", lines);
        // The cap counts the joined text, separators included; a 250-character result keeps 200
        // characters and gains an ellipsis.
        return s.Length > 200 ? s[..200] + "…" : s;
    }
}
