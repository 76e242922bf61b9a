using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace WorkLog.Util;

/// <summary>DB 조회 — Conn.Provider 로 드라이버를 고른다(PostgreSQL: Npgsql, Oracle: ODP.NET).</summary>
public static class Db
{
    internal static DbConnection Connect(Conn c) =>
        c.Provider == "Oracle" ? new OracleConnection(c.ConnectionString) : new NpgsqlConnection(c.ConnectionString);

    // 첫 결과 집합을 최대 maxRows 행까지 읽는다. 값은 드라이버가 준 형식 그대로, 같은 컬럼명은 뒤에 _2, _3 을 붙여 구분한다.
    public static Task<DataTable> QueryAsync(Conn c, string sql, CancellationToken ct, int maxRows) => Task.Run(async () =>
    {
        await using var conn = Connect(c);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Oracle refuses the statement terminator.
        cmd.CommandText = c.Provider == "Oracle" ? sql.Trim().TrimEnd(';') : sql;
        // Npgsql cancels on the token itself; the Oracle driver is asked through Cancel.
        using var cancel = c.Provider == "Oracle" ? ct.Register(cmd.Cancel) : default;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // ODP.NET throws for a NUMBER wider than decimal (1/3, AVG); it gives the value rounded instead.
        if (r is OracleDataReader o) o.SuppressGetDecimalInvalidCastException = true;
        var t = new DataTable();
        for (int i = 0; i < r.FieldCount; i++)
        {
            string name = r.GetName(i), unique = name;
            for (int n = 2; t.Columns.Contains(unique); n++) unique = $"{name}_{n}";
            t.Columns.Add(unique, r.GetFieldType(i));
        }
        var values = new object[r.FieldCount];
        while (t.Rows.Count < maxRows && await r.ReadAsync(ct))
        {
            r.GetValues(values);
            t.Rows.Add(values);
        }
        // At the cap Npgsql would read and drop every remaining row on dispose; the server stops the query instead.
        if (t.Rows.Count == maxRows && c.Provider != "Oracle") cmd.Cancel();
        return t;
    });
}

/// <summary>연결 하나와 열린 트랜잭션 하나 — 커밋이나 롤백 전까지 실행한 문장이 쌓이고, 그 뒤에는 새 트랜잭션으로 이어 간다.</summary>
public sealed class DbSession : IDisposable
{
    private readonly DbConnection _conn;
    private DbTransaction _tx;

    private DbSession(DbConnection conn) { _conn = conn; _tx = conn.BeginTransaction(); }

    public static DbSession Open(Conn c)
    {
        var conn = Db.Connect(c);
        try { conn.Open(); return new DbSession(conn); }
        catch { conn.Dispose(); throw; }
    }

    public int Execute(string sql)
    {
        // Both drivers run a command in the connection's open transaction.
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteNonQuery();
    }

    public void Commit() { _tx.Commit(); Renew(); }
    public void Rollback() { _tx.Rollback(); Renew(); }
    private void Renew() { _tx.Dispose(); _tx = _conn.BeginTransaction(); }

    /// <summary>
    /// Disposing an open transaction rolls it back, so nothing left pending is committed.
    /// </summary>
    public void Dispose() { _tx.Dispose(); _conn.Dispose(); }
}

/// <summary>SQL 문장 나누기 — 따옴표·주석 밖의 ; 로 나누고, 주석뿐이거나 빈 문장은 버린다.</summary>
public static class SqlSplit
{
    private static readonly Regex Token = new(@"'(?:[^']|'')*'|""[^""]*""|--[^\n]*|/\*.*?\*/|;|[^'""\-/;]+|.", RegexOptions.Singleline);

    public static List<string> Split(string sql)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        bool code = false;
        foreach (Match m in Token.Matches(sql + ";"))
        {
            var v = m.Value;
            if (v != ";")
            {
                cur.Append(v);
                code |= !v.StartsWith("--") && !v.StartsWith("/*") && v.Trim() != "";
                continue;
            }
            if (code) list.Add(cur.ToString().Trim());
            cur.Clear(); code = false;
        }
        return list;
    }
}
