/*
 * Reads and writes the log through one shared SQLite connection that opens on first use and stays
 * open until Close. Load copies the file into the backup folder before the first read of each day.
 * Save writes the JSON row, the bodies loaded in memory and the removal of orphaned bodies in a
 * single transaction. Read and Snapshot support restoring: Read opens a backup read-only, and
 * Snapshot copies the current file first through SQLite's online backup.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Data.Sqlite;

namespace WorkLog;

/// <summary>
/// 일지 저장소 — SQLite 파일 하나. 데이터(Data)는 JSON 한 행, 노트 본문은 노트마다 한 행이라 본문은 열 때 읽는다.
/// </summary>
public static class Store
{
    public static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WorkLog", "worklog.db");

    /// <summary>
    /// Backups sit in a backup folder beside the database file.
    /// </summary>
    static readonly string BackupDir = Path.Combine(Path.GetDirectoryName(FilePath)!, "backup");

    /// <summary>
    /// Entry.Body is left out of the JSON (its getter would load every body); reading still accepts it.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { ti => { if (ti.Type == typeof(Entry)) foreach (var p in ti.Properties.Where(p => p.Name == nameof(Entry.Body))) p.Get = null; } }
        }
    };

    static SqliteConnection? _db;

    /// <summary>
    /// Every member uses this connection; after Close, the next access reopens it.
    /// </summary>
    static SqliteConnection Database => _db ??= Open(FilePath, SqliteOpenMode.ReadWriteCreate);

    static SqliteConnection Open(string file, SqliteOpenMode mode)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Pooling is off, so disposing the connection closes the file instead of keeping it in a
        // pool.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false }.ToString());
        c.Open();
        // Read-only opens skip schema creation because they cannot write.
        if (mode != SqliteOpenMode.ReadOnly)
            Exec(c, null, "create table if not exists data (id integer primary key, json text not null);" +
                          "create table if not exists body (id text primary key, body text not null)");
        return c;
    }

    static int Exec(SqliteConnection c, SqliteTransaction? tx, string sql, params (string name, object value)[] args)
    {
        using var cmd = Command(c, tx, sql, args);
        return cmd.ExecuteNonQuery();
    }

    static SqliteCommand Command(SqliteConnection c, SqliteTransaction? tx, string sql, params (string name, object value)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    // 하루 한 번, 읽기 전에 backup/worklog-yyyyMMdd.db 로 복사해 둔다.
    public static Data Load()
    {
        // The file name carries today's date as yyyyMMdd, so only the first Load of a day makes a
        // copy, taken before this session writes anything.
        var backup = Path.Combine(BackupDir, $"{Path.GetFileNameWithoutExtension(FilePath)}-{DateTime.Today:yyyyMMdd}.db");
        // Nothing is copied when the database does not exist yet.
        if (File.Exists(FilePath) && !File.Exists(backup)) CopyTo(backup);
        return ReadData(Database);
    }

    static Data ReadData(SqliteConnection c)
    {
        using var cmd = Command(c, null, "select json from data where id = 1");
        // A missing row, or JSON that deserializes to null, gives an empty Data.
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<Data>(json, Json) ?? new Data() : new Data();
    }

    // 한 트랜잭션: JSON, 읽어 둔 본문, 목록(Entries·Trash) 어디에도 없는 노트의 본문 삭제.
    public static void Save(Data d)
    {
        using var tx = Database.BeginTransaction();
        // Row id 1 is the only data row, and each save replaces it whole.
        Exec(Database, tx, "insert or replace into data (id, json) values (1, $json)", ("$json", JsonSerializer.Serialize(d, Json)));
        var keep = new HashSet<string>();
        foreach (var e in d.Entries.Concat(d.Trash))
        {
            keep.Add(e.Id.ToString());
            // A body that was never loaded is null here, so its stored row stays untouched.
            if (e.BodyIfLoaded is { } body)
                Exec(Database, tx, "insert or replace into body (id, body) values ($id, $body)", ("$id", e.Id.ToString()), ("$body", body));
        }
        // BodyIds returns a finished list, so its reader is closed before the deletes run. If
        // anything throws before Commit, disposing tx rolls back the whole save.
        foreach (var id in BodyIds(Database, tx).Where(id => !keep.Contains(id)))
            Exec(Database, tx, "delete from body where id = $id", ("$id", id));
        tx.Commit();
    }

    static List<string> BodyIds(SqliteConnection c, SqliteTransaction tx)
    {
        using var cmd = Command(c, tx, "select id from body");
        using var r = cmd.ExecuteReader();
        var ids = new List<string>();
        while (r.Read()) ids.Add(r.GetString(0));
        return ids;
    }

    public static string LoadBody(Guid id) => LoadBody(Database, id);

    static string LoadBody(SqliteConnection c, Guid id)
    {
        using var cmd = Command(c, null, "select body from body where id = $id", ("$id", id.ToString()));
        // A note without a body row reads as an empty string.
        return cmd.ExecuteScalar() as string ?? "";
    }

    // 자동 백업 파일, 최신 것부터.
    public static IEnumerable<string> Backups() =>
        Directory.Exists(BackupDir)
            ? Directory.GetFiles(BackupDir, Path.GetFileNameWithoutExtension(FilePath) + "-*.db").OrderByDescending(f => f)
            : Enumerable.Empty<string>();

    // 백업 파일의 데이터 — 노트 본문도 모두 그 파일에서 읽는다(복원하면 지금 파일로 저장된다).
    public static Data Read(string file)
    {
        using var c = Open(file, SqliteOpenMode.ReadOnly);
        var d = ReadData(c);
        // Bodies must be read here, while c is open, because it is disposed on return.
        foreach (var e in d.Entries.Concat(d.Trash)) e.Body = LoadBody(c, e.Id);
        return d;
    }

    // 복원 전의 현재 데이터 → worklog.prerestore
    public static void Snapshot() => CopyTo(Path.ChangeExtension(FilePath, ".prerestore"));

    static void CopyTo(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        to.Open();
        // The live database is copied into the target file, replacing whatever that file held.
        Database.BackupDatabase(to);
    }

    /// <summary>
    /// Does nothing when no connection is open.
    /// </summary>
    public static void Close() { _db?.Dispose(); _db = null; }
}
