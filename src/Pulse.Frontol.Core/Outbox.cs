/*
 * Persists outgoing receipt batches in a SQLite file, together with a key-value metadata table and
 * a per-document version table, under an exclusive lock file. Enqueue normalizes receipts, assigns
 * revisions from the version table, builds one serialized Batch envelope, checks size limits and
 * inserts it in one transaction. First returns the oldest pending batch, and Acknowledge deletes
 * it. Archive, ArchiveIncompatible and Bind instead mark pending batches archived and set a
 * recovery id. Cleanup trims stale version rows.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Pulse.Frontol.Core;

public sealed class Outbox : IDisposable
{
    private readonly SqliteConnection db;
    /// <summary>
    /// Opened with FileShare.None and held until Dispose, so a second Outbox on the same path fails
    /// while this one is open.
    /// </summary>
    private readonly FileStream lease;
    /// <summary>
    /// Byte budget that Enqueue checks: the stored batch bytes plus 256 per version row plus the
    /// new batch.
    /// </summary>
    private readonly long limit;
    public Outbox(string path, long limitBytes = 262144000)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The lock is taken before the database is opened, so a competing instance fails before it
        // touches the file.
        lease = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        limit = limitBytes;
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate }.ToString());
        try
        {
            db.Open(); Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000; PRAGMA wal_autocheckpoint=250; PRAGMA max_page_count=76800;");
            // Anything but exactly "ok" aborts construction, and the catch below releases both the
            // connection and the lock.
            if (Scalar<string>("PRAGMA quick_check") != "ok") throw new AgentFault("outbox_corrupt");
            // Only a new file (0) or the current schema (1) is accepted. The schema statements
            // below are idempotent and then set the version to 1.
            var v = Scalar<long>("PRAGMA user_version"); if (v is < 0 or > 1) throw new AgentFault("outbox_version");
            // The AUTOINCREMENT seq gives FIFO order. batch_documents rows cascade away when their
            // batch row is deleted, and Cleanup relies on that.
            Execute("""
CREATE TABLE IF NOT EXISTS metadata(key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS versions(document TEXT PRIMARY KEY, epoch INTEGER NOT NULL, revision INTEGER NOT NULL, hash TEXT NOT NULL, seen_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS batches(seq INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT UNIQUE NOT NULL, json TEXT NOT NULL, formed_at TEXT NOT NULL, scope_version INTEGER NOT NULL, bytes INTEGER NOT NULL, state TEXT NOT NULL DEFAULT 'pending', reason TEXT);
CREATE INDEX IF NOT EXISTS ix_batches_state_seq ON batches(state,seq);
CREATE TABLE IF NOT EXISTS batch_documents(batch_id TEXT NOT NULL REFERENCES batches(id) ON DELETE CASCADE, document TEXT NOT NULL, PRIMARY KEY(batch_id,document));
PRAGMA user_version=1;
""");
        }
        catch { db.Dispose(); lease.Dispose(); throw; }
    }
    /// <summary>
    /// Null parameter values are sent as DBNull. The caller owns and disposes the command.
    /// </summary>
    private SqliteCommand Command(string sql, SqliteTransaction? tx = null, params (string, object?)[] parameters)
    {
        var c = db.CreateCommand(); c.CommandText = sql; c.Transaction = tx;
        foreach (var (k, v) in parameters) c.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return c;
    }
    private void Execute(string sql, SqliteTransaction? tx = null, params (string, object?)[] parameters) { using var c = Command(sql, tx, parameters); c.ExecuteNonQuery(); }
    /// <summary>
    /// The result is cast directly, so integer queries must use long, which is how SQLite returns
    /// integers.
    /// </summary>
    private T Scalar<T>(string sql, SqliteTransaction? tx = null, params (string, object?)[] parameters) { using var c = Command(sql, tx, parameters); return (T)c.ExecuteScalar()!; }
    /// <summary>
    /// Returns null when the key is absent.
    /// </summary>
    public string? Get(string key) { using var c = Command("SELECT value FROM metadata WHERE key=$key", null, ("$key", key)); return c.ExecuteScalar() as string; }
    public void Set(string key, string value) => Execute("INSERT INTO metadata(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value", null, ("$key", key), ("$value", value));
    public DateTimeOffset? LastRead { get { var v = Get("last_read"); return v is null ? null : Wire.Parse<DateTimeOffset>(v); } }
    public DateTimeOffset? LastUpload { get { var v = Get("last_upload"); return v is null ? null : Wire.Parse<DateTimeOffset>(v); } }
    /// <summary>
    /// The checked cast throws OverflowException instead of wrapping if the count exceeds int.
    /// </summary>
    public int PendingCount => checked((int)Scalar<long>("SELECT count(*) FROM batches WHERE state='pending'"));
    public int ArchivedCount => checked((int)Scalar<long>("SELECT count(*) FROM batches WHERE state='archived'"));
    /// <summary>
    /// Uses the same formula as the limit check in Enqueue, without any new batch.
    /// </summary>
    public long StoredBytes => Scalar<long>("SELECT coalesce(sum(bytes),0) FROM batches") + Scalar<long>("SELECT count(*)*256 FROM versions");
    public Guid? RecoveryId { get { var v = Get("recovery_id"); return v is null ? null : Guid.Parse(v); } }
    /// <summary>
    /// An existing id is kept, so repeated archiving yields one recovery id until ClearRecovery.
    /// </summary>
    public void NeedRecovery() { if (RecoveryId is null) Set("recovery_id", Guid.NewGuid().ToString()); }
    public void ClearRecovery() => Execute("DELETE FROM metadata WHERE key='recovery_id'");
    /// <summary>
    /// Held in memory only and never written to the database. Suspend keeps the first reason until
    /// it is cleared.
    /// </summary>
    public string? Suspended { get; private set; }
    public void Suspend(string reason) => Suspended ??= reason;
    public void ClearSuspension() => Suspended = null;
    public void Bind(Binding binding)
    {
        // For example, a change of WriteEpoch alone from 2 to 3 makes the strings differ and
        // triggers the rebind branch.
        var current = $"{binding.SourceId}:{binding.InstallationId}:{binding.WriteEpoch}";
        var previous = Get("binding");
        // On the first Bind there is no stored value, so the binding is only recorded.
        if (previous is not null && previous != current)
        {
            Execute("UPDATE batches SET state='archived',reason='rebind' WHERE state='pending'");
            // Clearing versions restarts every document at revision 1 under the new binding.
            Execute("DELETE FROM versions"); Execute("DELETE FROM metadata WHERE key IN ('cached_status','last_read','last_scan','recovery_id')");
        }
        Set("binding", current);
    }
    public void ArchiveIncompatible(int scopeVersion, DateTimeOffset now)
    {
        // Scope mismatch wins over age when choosing the reason. formed_at is compared as text,
        // which orders correctly because Wire.Timestamp writes fixed-width UTC strings.
        using var c = Command("UPDATE batches SET state='archived',reason=CASE WHEN scope_version!=$scope THEN 'scope_changed' ELSE 'replay_expired' END WHERE state='pending' AND (scope_version!=$scope OR formed_at<$old)", null, ("$scope", scopeVersion), ("$old", Wire.Timestamp(now.AddDays(-30))));
        if (c.ExecuteNonQuery() > 0) NeedRecovery();
    }
    public void Archive(QueuedBatch batch, string reason)
    {
        // Matches by id regardless of current state.
        Execute("UPDATE batches SET state='archived',reason=$reason WHERE id=$id", null, ("$reason", reason), ("$id", batch.Id.ToString())); NeedRecovery();
    }
    public void Enqueue(Binding binding, SourceStatus source, Receipt[] receipts, Baseline[] baselines, string purpose, DateTimeOffset formedAt, bool force = false, string? checkpointKey = null, string? checkpointValue = null)
    {
        // Everything up to Commit is one transaction, so any AgentFault thrown below discards the
        // version updates as well.
        using var tx = db.BeginTransaction();
        var accepted = new List<Receipt>();
        if (receipts.Select(r => r.ExternalDocumentId).Distinct().Count() != receipts.Length) throw new AgentFault("duplicate_document");
        foreach (var raw in receipts)
        {
            var receipt = raw.Normalize(); if (receipt.ObservedAt > formedAt) throw new AgentFault("clock_invalid");
            long revision = 1; bool changed = true;
            using (var find = Command("SELECT epoch,revision,hash FROM versions WHERE document=$id", tx, ("$id", receipt.ExternalDocumentId.ToString())))
            using (var r = find.ExecuteReader()) if (r.Read() && r.GetInt32(0) == binding.WriteEpoch) { changed = r.GetString(2) != receipt.ContentHash; revision = r.GetInt64(1) + (changed ? 1 : 0); }
            if (revision > 9007199254740991L) throw new AgentFault("revision_limit");
            receipt = receipt with { Revision = revision };
            // The row is upserted even for unchanged receipts, which refreshes seen_at and keeps
            // the document out of Cleanup.
            Execute("INSERT INTO versions VALUES($id,$epoch,$revision,$hash,$seen) ON CONFLICT(document) DO UPDATE SET epoch=excluded.epoch,revision=excluded.revision,hash=excluded.hash,seen_at=excluded.seen_at", tx, ("$id", receipt.ExternalDocumentId.ToString()), ("$epoch", binding.WriteEpoch), ("$revision", revision), ("$hash", receipt.ContentHash), ("$seen", Wire.Timestamp(formedAt)));
            if (changed || force) accepted.Add(receipt);
        }
        // With nothing accepted and no baselines, only the version rows and the checkpoint are
        // committed.
        if (accepted.Count > 0 || baselines.Length > 0)
        {
            var envelope = new Batch(1, binding.InstallationId, binding.SourceId, binding.WriteEpoch, source.ScopeVersion, Guid.NewGuid(), formedAt, purpose, accepted.ToArray(), baselines);
            var json = Wire.Serialize(envelope);
            long bytes = System.Text.Encoding.UTF8.GetByteCount(json);
            // Rejects more than 500 receipts, more than 10000 items or payments in total, or JSON
            // over 1048576 UTF-8 bytes.
            if (accepted.Count > 500 || accepted.Sum(r => r.Items.Length) > 10000 || accepted.Sum(r => r.Payments?.Length ?? 0) > 10000 || bytes > 1048576) throw new AgentFault("payload_too_large");
            // Archived batches count toward the limit as well, since the sum covers every row.
            if (Scalar<long>("SELECT coalesce(sum(bytes),0) FROM batches", tx) + Scalar<long>("SELECT count(*)*256 FROM versions", tx) + bytes > limit) throw new AgentFault("outbox_limit");
            Execute("INSERT INTO batches(id,json,formed_at,scope_version,bytes) VALUES($id,$json,$formed,$scope,$bytes)", tx, ("$id", envelope.BatchId.ToString()), ("$json", json), ("$formed", Wire.Timestamp(formedAt)), ("$scope", source.ScopeVersion), ("$bytes", bytes));
            foreach (var r in accepted) Execute("INSERT INTO batch_documents VALUES($batch,$document)", tx, ("$batch", envelope.BatchId.ToString()), ("$document", r.ExternalDocumentId.ToString()));
        }
        // Written in the same transaction, so the checkpoint advances only together with the batch
        // and version changes.
        if (checkpointKey is not null && checkpointValue is not null) Execute("INSERT INTO metadata(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value", tx, ("$key", checkpointKey), ("$value", checkpointValue));
        tx.Commit();
    }
    public QueuedBatch? First()
    {
        using var c = Command("SELECT seq,id,json,formed_at,scope_version FROM batches WHERE state='pending' ORDER BY seq LIMIT 1");
        using var r = c.ExecuteReader();
        return r.Read() ? new(r.GetInt64(0), Guid.Parse(r.GetString(1)), r.GetString(2), DateTimeOffset.Parse(r.GetString(3)), r.GetInt32(4)) : null;
    }
    public void Acknowledge(QueuedBatch batch, Ack ack, DateTimeOffset now)
    {
        // The three counts must sum to the receipts in the stored JSON. For example, 3 receipts
        // pass with 2 applied, 1 duplicate and 0 stale.
        if (ack.ProtocolVersion != 1 || ack.BatchId != batch.Id || ack.Applied < 0 || ack.Duplicate < 0 || ack.Stale < 0 || ack.Applied + ack.Duplicate + ack.Stale != Wire.Parse<Batch>(batch.Json).Receipts.Length) throw new AgentFault("invalid_ack");
        // The delete affects only a still-pending row. last_upload is stored as a JSON string,
        // which LastUpload reads back through Wire.Parse.
        using var tx = db.BeginTransaction(); Execute("DELETE FROM batches WHERE id=$id AND state='pending'", tx, ("$id", batch.Id.ToString())); Execute("INSERT INTO metadata VALUES('last_upload',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value", tx, ("$value", Wire.Serialize(now))); tx.Commit();
    }
    public void Cleanup(DateTimeOffset now)
    {
        // Removes at most 500 version rows per call: those not seen for 180 days and not
        // referenced by any batch still stored.
        Execute("DELETE FROM versions WHERE document IN (SELECT document FROM versions WHERE seen_at<$old AND NOT EXISTS(SELECT 1 FROM batch_documents b WHERE b.document=versions.document) LIMIT 500)", null, ("$old", Wire.Timestamp(now.AddDays(-180))));
        Execute("PRAGMA wal_checkpoint(TRUNCATE)");
    }
    /// <summary>
    /// The connection is closed before the lock is released.
    /// </summary>
    public void Dispose() { db.Dispose(); lease.Dispose(); }
}
