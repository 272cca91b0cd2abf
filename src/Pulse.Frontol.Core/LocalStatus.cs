/*
 * Holds the status snapshot each cycle reports, the resumable scan position kept in the outbox,
 * and the state names.
 */
namespace Pulse.Frontol.Core;
public record LocalStatus(string State, DateTimeOffset LastSeen, DateTimeOffset? LastSuccessfulCollectionAt, DateTimeOffset? LastUploadedAt, int PendingBatches, int ArchivedBatches, long QueueBytes, string ErrorCode, long CycleMilliseconds, long WorkingSetBytes, double CpuPercent = 0, bool QueueStateKnown = true);
/// <summary>
/// Once Done is true, the next scan starts fresh instead of resuming from Cursor.
/// </summary>
public record ScanCheckpoint(string Fingerprint, Guid ScanId, long Cursor, bool Done);
public static class AgentStates { public const string Working = "working", Offline = "offline", PairingRequired = "pairing_required"; }
