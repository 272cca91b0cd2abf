/*
 * Declares the positional records for the protocol messages: a Batch carries receipts and baseline
 * parts with source, epoch and scope identifiers; an Ack returns applied, duplicate and stale
 * counts; a Heartbeat reports queue size and recovery state.
 */
using System.Text.Json.Serialization;

namespace Pulse.Frontol.Core;

public record Baseline(
    string RegisterExternalId,
    Guid BaselineId,
    Guid ScanId,
    int PartIndex,
    int PartCount,
    DateOnly CoverageStart,
    DateOnly CoverageEnd,
    bool Complete);

public record Batch(
    int ProtocolVersion,
    Guid InstallationId,
    Guid SourceId,
    int WriteEpoch,
    int ScopeVersion,
    Guid BatchId,
    DateTimeOffset FormedAt,
    string Purpose,
    Receipt[] Receipts,
    Baseline[] Baselines);

/// <summary>
/// BatchId pairs this acknowledgement with the Batch it counts.
/// </summary>
public record Ack(int ProtocolVersion, Guid BatchId, int Applied, int Duplicate, int Stale);
public record Heartbeat(
    int ProtocolVersion,
    Guid InstallationId,
    Guid SourceId,
    int WriteEpoch,
    DateTimeOffset? LastReadAt,
    int QueueSize,
    bool RecoveryNeeded,
    Guid? RecoveryId,
    string? ErrorCode);
