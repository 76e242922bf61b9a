using System.Text;
using System.Text.RegularExpressions;

namespace WorkLog;

/// <summary>SQL 포맷터 — PoorMansTSqlFormatterRedux의 TSqlStandardFormatter(옵션: 들여쓰기 2칸·콤마 목록 확장·후행 콤마·CASE/boolean 확장) + LIMIT/OFFSET 자기 줄 처리 + 키워드 대문자화 + 파서 실패 폴백</summary>
public static class SqlFmt
{
    // Format — PoorMansTSqlFormatterRedux 의 TSqlStandardFormatter 로 표준 포맷한다.
    //   라이브러리는 키워드 대소문자를 건드리지 않게 두고(UppercaseKeywords·KeywordStandardization false),
    //   LIMIT/OFFSET 을 자기 줄로 옮긴 뒤 따옴표 문자열·주석 바깥의 키워드만 UPPERCASE 로 한다.
    //   파서 실패 시 FormatSimple 폴백.
    public static string Format(string sql)
    {
        try
        {
            // The library keeps the input's keyword case, so uppercasing happens only in the last
            // step.
            var s = Lib.Value.Format(sql).Trim();
            // This runs first so LIMIT or OFFSET already on its own line loses its indent before
            // the same-line split. Quoted strings and comments are matched first and kept as they are.
            s = Regex.Replace(s, Quoted + @"|[ \t]*\r?\n[ \t]*(?=(?:LIMIT|OFFSET)\b)", m => m.Value[0] is '"' or '\'' or '-' or '/' ? m.Value : "\n", RegexOptions.IgnoreCase | RegexOptions.Singleline); //   줄 시작의 LIMIT/OFFSET 앞 들여쓰기를 없앤다
            s = Regex.Replace(s, Quoted + @"|(?<=\S) +(?=(?:LIMIT|OFFSET)\b)", m => m.Value[0] is '"' or '\'' or '-' or '/' ? m.Value : "\n", RegexOptions.IgnoreCase | RegexOptions.Singleline);          //   LIMIT/OFFSET 이 다른 요소와 같은 줄에 있으면 자기 줄로
            // Quoted strings and comments are matched by the same pattern and returned unchanged,
            // so keywords inside them keep their case.
            return KwWord.Replace(s, m => m.Value[0] is '"' or '\'' or '-' or '/' ? m.Value : m.Value.ToUpperInvariant()); //   키워드 UPPERCASE(따옴표/주석 안은 건드리지 않음)
        }
        catch { return FormatSimple(sql); }   //   파서가 지원하지 않는 구문
    }

    // FormatSimple — Format 의 폴백: 구문(선언) 키워드만 UPPERCASE(함수·컬럼/테이블명은 원본 대소문자 유지)하고
    //   SQL 구문을 자기 줄에 두는 경량 포맷터.
    private static readonly HashSet<string> Clause = new() { "SELECT", "FROM", "WHERE", "HAVING", "UNION", "LIMIT", "SET", "VALUES", "UPDATE" };
    // 대문자로 바꾸는 키워드 집합 — 공용 키워드/조인 수식어만. 식별자로도 쓰일 수 있는 단어(LEVEL·PATH·TYPE 등)는 제외해 원본을 보존한다.
    private static readonly HashSet<string> Kw = new() { "AS", "ON", "IN", "IS", "NOT", "NULL", "AND", "OR", "BY", "ALL", "DISTINCT", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "FULL", "CROSS", "CASE", "WHEN", "THEN", "ELSE", "END", "LIKE", "BETWEEN", "EXISTS", "ASC", "DESC", "INTO", "INSERT", "DELETE", "GROUP", "ORDER", "OFFSET" };
    /// <summary>
    /// Lazy builds the formatter once, on the first Format call, and reuses it afterwards.
    /// </summary>
    private static readonly Lazy<PoorMansTSqlFormatterRedux.SqlFormattingManager> Lib = new(() => new PoorMansTSqlFormatterRedux.SqlFormattingManager(
        new PoorMansTSqlFormatterRedux.Formatters.TSqlStandardFormatter(new PoorMansTSqlFormatterRedux.Formatters.TSqlStandardFormatterOptions
        {
            IndentString = "  ",                 //   들여쓰기 2칸
            SpacesPerTab = 2,
            ExpandCommaLists = true,             //   콤마 목록을 항목마다 줄바꿈
            TrailingCommas = true,               //   콤마를 줄 끝에 둔다
            ExpandBooleanExpressions = true,     //   AND/OR 를 자기 줄로 확장
            ExpandCaseStatements = true,         //   CASE 의 WHEN/ELSE 를 자기 줄에
            UppercaseKeywords = false,
            KeywordStandardization = false       //   SQL 키워드 정규화도 끔 — 원문 표기를 보존
        })));
    // Quoted strings and comments, which the LIMIT/OFFSET moves and the keyword pass skip.
    private const string Quoted = @"'(?:[^']|'')*'|""[^""]*""|--[^\n]*|/\*.*?\*/";
    // 키워드를 단어 단위로 찾는다 — 따옴표 문자열·주석 안은 건드리지 않는다.
    private static readonly Regex KwWord = new(Quoted + @"|\b(?:select|from|where|having|union|all|limit|offset|set|values|update|insert|into|delete|group|order|by|join|left|right|inner|outer|full|cross|on|as|and|or|not|in|is|null|like|between|exists|case|when|then|else|end|distinct|asc|desc|with)\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    /// <summary>
    /// Returns the text after the last space, newline or '(' in the builder, which is the most
    /// recent word.
    /// </summary>
    private static string Last(StringBuilder sb) { var s = sb.ToString(); var i = s.LastIndexOfAny(new[] { ' ', '\n', '(' }); return s[(i + 1)..]; }

    public static string FormatSimple(string sql)
    {
        // Strings, comments and multi-character operators are tried before single characters so
        // each stays a single token.
        var toks = Regex.Matches(sql, @"'(?:[^']|'')*'|""[^""]*""|--[^\n]*|/\*.*?\*/|<>|<=|>=|!=|\|\||::|[\w$#]+|\S", RegexOptions.Singleline).Select(m => m.Value).ToList();
        var sb = new StringBuilder(); int depth = 0; string clause = ""; bool inBetween = false;
        void Ln(string indent = "") { if (sb.Length > 0) sb.Append('\n'); sb.Append(indent); }
        for (int i = 0; i < toks.Count; i++)
        {
            var t = toks[i]; var up = t.ToUpperInvariant(); var next = i + 1 < toks.Count ? toks[i + 1].ToUpperInvariant() : "";
            if (t == "(")
            {
                depth++;
                // 함수 호출 — 직전 단어가 키워드/구문이 아닌 식별자면 '(' 앞에 공백을 두지 않는다.
                var fnCall = sb.Length > 0 && char.IsLetterOrDigit(sb[^1]) && !Kw.Contains(Last(sb).ToUpperInvariant()) && !Clause.Contains(Last(sb).ToUpperInvariant());
                // No space is added at the start, after a newline, space or '(', or for a function
                // call, so "COUNT(" stays joined.
                sb.Append(sb.Length == 0 || sb[^1] is '\n' or ' ' or '(' || fnCall ? "(" : " (");
            }
            else if (t == ")") { depth--; sb.Append(')'); }
            else if (t == ",")
            {
                // Only top-level commas in list clauses start a new indented line; commas in
                // parentheses or other clauses stay inline.
                if (depth == 0 && (clause == "SELECT" || clause == "SET" || clause == "GROUP BY" || clause == "ORDER BY")) { sb.Append(','); Ln("  "); }
                else sb.Append(", ");
            }
            else if (t == ";") sb.Append(';');
            else if (t == "." || (sb.Length > 0 && sb[^1] == '.')) sb.Append(t);
            else
            {
                // 줄바꿈은 최상위(깊이 0)에서만 — 괄호 안(서브쿼리·함수 인자)은 줄을 바꾸지 않는다.
                if (depth == 0)
                {
                    // Consuming BY with i++ keeps it from being handled again as a separate word.
                    if ((up == "GROUP" || up == "ORDER") && next == "BY") { clause = up + " BY"; Ln(); sb.Append(clause); i++; continue; }
                    // INSERT INTO / DELETE FROM 은 한 구문으로 자기 줄에
                    if (up == "INSERT" && next == "INTO") { clause = "INSERT INTO"; Ln(); sb.Append(clause); i++; continue; }
                    if (up == "DELETE" && next == "FROM") { clause = "DELETE FROM"; Ln(); sb.Append(clause); i++; continue; }
                    if (Clause.Contains(up)) { clause = up; Ln(); sb.Append(up); if (up == "UNION" && next == "ALL") { sb.Append(" ALL"); i++; } continue; }
                    // JOIN — LEFT/RIGHT/INNER/FULL/CROSS 또는 수식어 없는 JOIN 을 자기 줄에 둔다(수식어 뒤의 JOIN 은 같은 줄).
                    if (up == "LEFT" || up == "RIGHT" || up == "INNER" || up == "FULL" || up == "CROSS" || (up == "JOIN" && (sb.Length == 0 || !Regex.IsMatch(Last(sb), @"^(LEFT|RIGHT|INNER|FULL|CROSS|OUTER)$", RegexOptions.IgnoreCase)))) { Ln(); sb.Append(up); continue; }
                    // The flag stays set until the next top-level AND, so only the AND right after
                    // BETWEEN stays inline.
                    if (up == "BETWEEN") inBetween = true;
                    // AND/OR 는 자기 줄에 들여쓰기 — 단 BETWEEN X AND Y 의 AND 는 제외
                    if (up == "AND" || up == "OR") { if (up == "AND" && inBetween) inBetween = false; else { Ln("  "); sb.Append(up); continue; } }
                }
                // A separating space is added unless the builder is empty or ends with '(', a
                // newline or a space.
                sb.Append(sb.Length > 0 && sb[^1] is not ('(' or '\n' or ' ') ? ' ' : "");
                // Words in Kw or Clause are uppercased; all other tokens keep their original case.
                sb.Append(Kw.Contains(up) || Clause.Contains(up) ? up : t);
            }
        }
        return sb.ToString();
    }
}
