/*
 * Runs against a live PostgreSQL database. Run prepares tables by splitting a script and
 * committing it in one DbSession. Quantities reads through QueryAsync on its own connection, so it
 * sees only committed rows. That separation is how the DML test tells pending changes from
 * committed ones.
 */
using System.Data;
using WorkLog;
using WorkLog.Util;
using Xunit;

/// <summary>Runs against the throwaway PostgreSQL that tests/run starts; WORKLOG_TEST_PG holds its connection string.</summary>
public class DbTests
{
    /// <summary>
    /// A missing variable makes the static initializer throw, which fails every test in the class.
    /// </summary>
    static readonly Conn Pg = new()
    {
        Name = "test",
        ConnectionString = Environment.GetEnvironmentVariable("WORKLOG_TEST_PG")
            ?? throw new InvalidOperationException("WORKLOG_TEST_PG is not set: run the tests through tests/run"),
    };

    static void Run(string sql)
    {
        using var s = DbSession.Open(Pg);
        foreach (var stmt in SqlSplit.Split(sql)) s.Execute(stmt);
        s.Commit();
    }

    static async Task<int[]> Quantities() =>
        (await Db.QueryAsync(Pg, "select qty from dml_job order by id", default, 100))
            .Rows.Cast<DataRow>().Select(r => (int)r[0]).ToArray();

    [Fact]
    public async Task QueryReturnsTypedValuesUniqueColumnsAndAtMostMaxRows()
    {
        Run("drop table if exists query_job; create table query_job (id int primary key, name text, at timestamp, note text);" +
            "insert into query_job values (1, '김민준', '2026-12-10 09:30:00', null), (2, '이서연', '2026-12-11 10:00:00', 'x'), (3, '박지후', null, null)");

        // Selecting id twice should produce the column id_2, and the cap of 2 keeps two of the
        // three rows.
        var t = await Db.QueryAsync(Pg, "select id, name, at, note, id from query_job order by id", default, 2);

        Assert.Equal(new[] { "id", "name", "at", "note", "id_2" }, t.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(2, t.Rows.Count);
        // Values keep their driver types: int, string and DateTime, with DBNull for SQL null.
        Assert.Equal(new object[] { 1, "김민준", new DateTime(2026, 12, 10, 9, 30, 0), DBNull.Value, 1 }, t.Rows[0].ItemArray);
    }

    [Fact]
    public async Task CancellingTheTokenStopsARunningQuery()
    {
        // The token fires after 300 ms while pg_sleep(30) is still running. Returning within 10
        // seconds shows the query was stopped rather than left to finish.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var started = DateTime.UtcNow;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Db.QueryAsync(Pg, "select pg_sleep(30)", cts.Token, 10));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task TheCapStopsTheRestOfTheQueryOnTheServer()
    {
        var started = DateTime.UtcNow;
        // Only row 100001 sleeps for 30 seconds. Returning within 10 seconds shows the cap of 10
        // ends the query on the server instead of letting the reader drain every row.
        var t = await Db.QueryAsync(Pg, "select g, md5(g::text), case when g = 100001 then pg_sleep(30)::text end from generate_series(1, 100001) g", default, 10);
        Assert.Equal(10, t.Rows.Count);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task DmlRunsInOneTransactionUntilCommitOrRollback()
    {
        Run("drop table if exists dml_job; create table dml_job (id int primary key, qty int not null);" +
            "insert into dml_job values (1, 10), (2, 20), (3, 30)");
        // The semicolon in the leading comment does not split, so the comment stays with the first
        // UPDATE and there are two statements.
        var stmts = SqlSplit.Split("-- 수량 정리; 확인 후 커밋\nUPDATE dml_job SET qty = qty + 1 WHERE id = 1;\nUPDATE dml_job SET qty = 0 WHERE id >= 2;\n");
        Assert.Equal(2, stmts.Count);

        using (var ses = DbSession.Open(Pg))
        {
            // The counts are affected rows: the first UPDATE touches id 1, and the second touches
            // ids 2 and 3.
            Assert.Equal(new[] { 1, 2 }, stmts.Select(ses.Execute));
            ses.Rollback();
            Assert.Equal(new[] { 10, 20, 30 }, await Quantities());

            Assert.Equal(new[] { 1, 2 }, stmts.Select(ses.Execute));
            // Executed but not yet committed, so the other connection still sees the old values.
            Assert.Equal(new[] { 10, 20, 30 }, await Quantities());
            ses.Commit();
            Assert.Equal(new[] { 11, 0, 0 }, await Quantities());

            // A failed statement spoils the PostgreSQL transaction; after the rollback the session goes on.
            Assert.ThrowsAny<Exception>(() => ses.Execute("UPDATE dml_job SET qty = 'x' WHERE id = 1"));
            ses.Rollback();
            Assert.Equal(1, ses.Execute("UPDATE dml_job SET qty = 5 WHERE id = 1"));
            ses.Commit();
            Assert.Equal(new[] { 5, 0, 0 }, await Quantities());

            // Left pending on purpose: disposing the session rolls it back, so the next check
            // still reads 5, 0, 0.
            ses.Execute("UPDATE dml_job SET qty = 99");
        }
        Assert.Equal(new[] { 5, 0, 0 }, await Quantities());
    }

    [Fact]
    public void SplitIgnoresSemicolonsInQuotesAndCommentsAndDropsEmptyStatements()
    {
        var sql = "select 'a;b', 'it''s;' as x;\n select \"c;d\" from t;;\n" +
                  "-- e;f\nselect 1 /* g;h */ ;  ;\n-- 주석뿐인 끝";
        // Semicolons inside quotes and comments do not split. The empty statements from ";;" and "
        // ;  ;" and the comment-only tail are dropped, and the leading comment stays attached to
        // its select.
        Assert.Equal(new[] { "select 'a;b', 'it''s;' as x", "select \"c;d\" from t", "-- e;f\nselect 1 /* g;h */" },
            SqlSplit.Split(sql));
    }
}
