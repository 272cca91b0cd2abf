/*
 * Immutable records describing a source's state, in which SourceStatus nests an array of
 * RegisterStatus entries, each carrying its own baseline and a coverage date range.
 */
using System;

namespace Pulse.Frontol.Core;

public record RegisterStatus(
    string ExternalId,
    string Name,
    Guid BaselineId,
    string BaselineMode,
    DateOnly CoverageStart,
    DateOnly CoverageEnd,
    DateTimeOffset? LastCompleteScanAt,
    bool BaselineComplete);

/// <summary>
/// The last two parameters are optional, so callers may omit them; they default to no access end
/// and false.
/// </summary>
public record SourceStatus(
    int ProtocolVersion,
    Guid InstallationId,
    Guid SourceId,
    int WriteEpoch,
    int ScopeVersion,
    string Status,
    string Timezone,
    bool SubscriptionActive,
    bool CollectionAllowed,
    bool MappingVerified,
    bool CoverageGap,
    bool BaselineComplete,
    RegisterStatus[] Registers,
    DateTimeOffset? AccessUntil = null,
    bool PilotCollection = false);
