using System.Globalization;
using System.Text.Json;
using IxveVio.Base;
using IxveVio.Models;
using Microsoft.Data.Sqlite;

namespace IxveVio.Data;

/// <summary>A queued change: the operation type and the request as JSON.</summary>
public sealed record PendingOp(long Id, string OpType, string PayloadJson);

/// <summary>
/// SQLite file ~/.dragon/fielddata.db: one table per kind holding each record as JSON by its id,
/// the outbox, and a key/value table for the last pull time.
/// </summary>
public sealed class FieldLocalStore : IFieldLocalStore
{
    private const string LastPullKey = "lastPullUtc";
    private static readonly string[] FieldTables = { "kunden", "auftraege", "zeiten", "abgaben" };

    private readonly SqliteConnection _connection;

    public FieldLocalStore()
        : this(Path.Combine(AppSettingsStore.DataDirectory, "fielddata.db"))
    {
    }

    public FieldLocalStore(string databaseFile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databaseFile))!);
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString());
        _connection.Open();
    }

    public void EnsureCreated()
    {
        foreach (var table in FieldTables)
        {
            Execute($"CREATE TABLE IF NOT EXISTS {table} (id TEXT PRIMARY KEY, json TEXT NOT NULL)");
        }

        Execute("CREATE TABLE IF NOT EXISTS pending_ops (id INTEGER PRIMARY KEY AUTOINCREMENT, op_type TEXT NOT NULL, payload_json TEXT NOT NULL)");
        Execute("CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT)");
    }

    public DateTime? GetLastPullUtc()
    {
        using var command = Command("SELECT value FROM meta WHERE key = $key", ("$key", LastPullKey));
        return command.ExecuteScalar() is string value
            ? DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            : null;
    }

    public void SetLastPullUtc(DateTime? utc)
    {
        Execute("INSERT INTO meta (key, value) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("$key", LastPullKey), ("$value", utc?.ToString("O", CultureInfo.InvariantCulture)));
    }

    public void ClearFieldData()
    {
        foreach (var table in FieldTables)
        {
            Execute($"DELETE FROM {table}");
        }
    }

    public void UpsertKunde(Kunde kunde) => Upsert("kunden", kunde.Id, kunde);
    public void UpsertAuftrag(Auftrag auftrag) => Upsert("auftraege", auftrag.Id, auftrag);
    public void UpsertZeit(Zeiteintrag zeit) => Upsert("zeiten", zeit.Id.ToString(), zeit);
    public void UpsertAbgabe(AuftragsAbgabe abgabe) => Upsert("abgaben", abgabe.Id.ToString(), abgabe);

    public IReadOnlyList<Kunde> LoadKunden() => Load<Kunde>("kunden");
    public IReadOnlyList<Auftrag> LoadAuftraege() => Load<Auftrag>("auftraege");
    public IReadOnlyList<Zeiteintrag> LoadZeiten() => Load<Zeiteintrag>("zeiten");
    public IReadOnlyList<AuftragsAbgabe> LoadAbgaben() => Load<AuftragsAbgabe>("abgaben");

    public void EnqueuePendingOp(string opType, string payloadJson)
    {
        Execute("INSERT INTO pending_ops (op_type, payload_json) VALUES ($type, $payload)",
            ("$type", opType), ("$payload", payloadJson));
    }

    public IReadOnlyList<PendingOp> ListPendingOps()
    {
        using var command = Command("SELECT id, op_type, payload_json FROM pending_ops ORDER BY id");
        using var reader = command.ExecuteReader();
        var ops = new List<PendingOp>();
        while (reader.Read())
        {
            ops.Add(new PendingOp(reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
        }

        return ops;
    }

    public void RemovePendingOp(long id) => Execute("DELETE FROM pending_ops WHERE id = $id", ("$id", id));

    public int PendingOpCount()
    {
        using var command = Command("SELECT COUNT(*) FROM pending_ops");
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void Dispose() => _connection.Dispose();

    private void Upsert<T>(string table, string id, T record)
    {
        Execute($"INSERT INTO {table} (id, json) VALUES ($id, $json) ON CONFLICT(id) DO UPDATE SET json = excluded.json",
            ("$id", id), ("$json", JsonSerializer.Serialize(record)));
    }

    private List<T> Load<T>(string table)
    {
        using var command = Command($"SELECT json FROM {table} ORDER BY rowid");
        using var reader = command.ExecuteReader();
        var records = new List<T>();
        while (reader.Read())
        {
            records.Add(JsonSerializer.Deserialize<T>(reader.GetString(0))!);
        }

        return records;
    }

    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        command.ExecuteNonQuery();
    }

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }
}
