namespace WorkLog;

/// <summary>PR 하나의 데이터(리포지토리/번호/제목/상태/URL/요약/라벨).</summary>
/// <param name="Repo">리포지토리</param>
/// <param name="Number">PR 번호</param>
/// <param name="Title">제목</param>
/// <param name="Status">상태(Merged/Open/Closed/Draft)</param>
/// <param name="Url">PR URL</param>
/// <param name="Summary">요약(원문 본문은 저장하지 않음 — Markdown 제거·앞 3줄·길이 상한)</param>
/// <param name="Labels">라벨 이름들(없으면 비움)</param>
public record PullRequest(string Repo, int Number, string Title, string Status, string Url, string Summary, string[] Labels);
