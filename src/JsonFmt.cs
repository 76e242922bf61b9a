using System.Text.Encodings.Web;
using System.Text.Json;

namespace WorkLog;

/// <summary>JSON 포맷터(들여쓰기)</summary>
public static class JsonFmt
{
    // Format — JSON 파싱 → 들여쓰기 지정 재직렬화(파싱 불가면 예외).
    //   UnsafeRelaxedJsonEscaping — 비-ASCII를 \uXXXX로 이스케이프하지 않고 한글 등을 그대로 보존한다.
    public static string Format(string s)
    {
        // Input is trimmed before parsing; text that is not valid JSON makes Parse throw to the
        // caller.
        using var doc = JsonDocument.Parse(s.Trim());
        return JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}
