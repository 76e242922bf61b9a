/*
 * Puts the gh script under stubs/gh first on PATH and writes six pull-request records to a
 * temporary JSON file. GH_STUB_PRS names that file, and GH_STUB_LOGIN sets the signed-in login or
 * leaves it unset. The records vary author, day, state, draft, merge, labels and body, so one
 * fetch checks filtering, status and summary rules together.
 */
using System.Text.Json;
using WorkLog;
using Xunit;

/// <summary>PullRequestFetcher through the gh stand-in (stubs/gh/gh), put first on PATH.</summary>
public class PullRequestTests
{
    /// <summary>
    /// From the test output folder, tests/WorkLog.Tests/bin/configuration/framework, five levels up
    /// is the repository root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    static PullRequestTests()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "gh") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // The process id keeps concurrent runs from sharing the file.
        var file = Path.Combine(Path.GetTempPath(), $"worklog-prs-{Environment.ProcessId}.json");
        File.WriteAllText(file, JsonSerializer.Serialize(new[]
        {
            Pr(11, "me", "2026-12-10T09:00:00Z", "closed", false, "2026-12-10T15:00:00Z", "team/api", new[] { "bug", "db" },
                "<!-- 변경 이유를\n적어 주세요 -->\n## 변경 내용\n- [x] 테스트 추가\n- 주문 조회 쿼리 개선\n\n재시도는 3회까지\n로그 정리\n네 번째 줄"),
            Pr(12, "me", "2026-12-10T10:00:00Z", "open", true, null, "team/api", new string[0], ""),
            Pr(13, "me", "2026-12-10T11:00:00Z", "open", false, null, "team/web", new string[0], "- " + new string('가', 150) + "\n" + new string('나', 100)),
            Pr(14, "me", "2026-12-10T12:00:00Z", "closed", false, null, "team/web", new string[0], null),
            Pr(15, "someone", "2026-12-10T12:00:00Z", "open", false, null, "team/web", new string[0], ""),
            Pr(16, "me", "2026-12-09T23:00:00Z", "open", false, null, "team/web", new string[0], ""),
        }));
        Environment.SetEnvironmentVariable("GH_STUB_PRS", file);
    }

    static object Pr(int number, string author, string created, string state, bool draft, string? merged, string repo, string[] labels, string? body) => new
    {
        number, title = $"PR {number}", url = $"https://github.com/{repo}/pull/{number}", state, isDraft = draft, body,
        labels = labels.Select(name => new { name }), repository = new { nameWithOwner = repo },
        author = new { login = author }, createdAt = created, mergedAt = merged,
    };

    [Fact]
    public async Task FetchReturnsTheDaysPullRequestsOfTheSignedInAuthor()
    {
        Environment.SetEnvironmentVariable("GH_STUB_LOGIN", "me");
        var prs = await PullRequestFetcher.FetchAsync(new DateTime(2026, 12, 10));

        // A merged PR reads Merged, a draft reads Draft, and a closed unmerged PR reads Closed. PR
        // 15, by another author, and PR 16, created the previous day in UTC, are absent.
        Assert.Equal(new[] { "team/api#11 Merged", "team/api#12 Draft", "team/web#13 Open", "team/web#14 Closed" },
            prs.Select(p => $"{p.Repo}#{p.Number} {p.Status}"));
        Assert.Equal(new[] { "bug", "db" }, prs[0].Labels);
        Assert.Equal("https://github.com/team/api/pull/11", prs[0].Url);
        // The HTML comment, the heading and the checked task line are dropped, and the bullet
        // marker and blank line go too. The next three lines are joined with " / ", and the fourth
        // line is left out.
        Assert.Equal("주문 조회 쿼리 개선 / 재시도는 3회까지 / 로그 정리", prs[0].Summary);
        // 150 + 3 + 47 = 200 characters are kept, then an ellipsis marks the cut.
        Assert.Equal(new string('가', 150) + " / " + new string('나', 47) + "…", prs[2].Summary);
        // A null body gives an empty summary.
        Assert.Equal("", prs[3].Summary);

        // Not signed in: gh's own message reaches the caller, which shows it.
        Environment.SetEnvironmentVariable("GH_STUB_LOGIN", null);
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => PullRequestFetcher.FetchAsync(new DateTime(2026, 12, 10)));
        Assert.Contains("gh auth login", ex.Message);
    }
}
