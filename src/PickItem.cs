namespace WorkLog;

/// <summary>목록창에 표시하는 한 줄.</summary>
/// <param name="Run">선택하면 실행할 작업(예: 함수/프로시저 소스 보기).</param>
public record PickItem(string Label, string Sub = "", Action? Run = null);
