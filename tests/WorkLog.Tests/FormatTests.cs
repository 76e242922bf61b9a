/*
 * Pins exact output strings for SqlFmt, which splits SQL into clause lines, and for JsonFmt, which
 * indents JSON.
 */
using System.Text.Json;
using WorkLog;
using Xunit;

public class FormatTests
{
    [Fact]
    public void SqlFormatPutsEachClauseOnItsLineWithUpperCaseKeywords()
    {
        var sql = "select c.name, count(*) as n from orders o join customers c on c.id = o.customer_id " +
                  "where o.note = 'select; and where' and o.created between '2026-01-01' and '2026-12-31' group by c.name";
        // BETWEEN's AND stays on its line while the boolean AND starts an indented line. The
        // quoted text, with its keywords and semicolon, is left as written.
        Assert.Equal(
            "SELECT c.name,\n" +
            "  count(*) AS n\n" +
            "FROM orders o\n" +
            "JOIN customers c ON c.id = o.customer_id\n" +
            "WHERE o.note = 'select; and where'\n" +
            "  AND o.created BETWEEN '2026-01-01' AND '2026-12-31'\n" +
            "GROUP BY c.name", SqlFmt.Format(sql));
    }

    [Fact]
    public void SqlFormatKeepsParenthesesOnOneLineAndUnionAllTogether()
    {
        var sql = "select id from a where id in (select id from b where x = 1 and y = 2) union all select id from c";
        // A parenthesised subquery is only uppercased, not broken into lines, and UNION ALL gets a
        // line of its own.
        Assert.Equal(
            "SELECT id\n" +
            "FROM a\n" +
            "WHERE id IN (SELECT id FROM b WHERE x = 1 AND y = 2)\n" +
            "UNION ALL\n" +
            "SELECT id\n" +
            "FROM c", SqlFmt.Format(sql));
    }

    [Fact]
    public void JsonFormatIndentsAndKeepsKorean()
    {
        // CRLF is turned into LF so the test passes with either newline, and Korean text must come
        // out unescaped.
        Assert.Equal(
            "{\n  \"order\": {\n    \"customer\": \"김민준\",\n    \"items\": [\n      1,\n      2\n    ]\n  }\n}",
            JsonFmt.Format(" {\"order\":{\"customer\":\"김민준\",\"items\":[1,2]}} ").Replace("\r\n", "\n"));
        // Input that is not JSON has to raise a JsonException.
        Assert.ThrowsAny<JsonException>(() => JsonFmt.Format("주문 1001 — JSON 아님"));
    }
}
