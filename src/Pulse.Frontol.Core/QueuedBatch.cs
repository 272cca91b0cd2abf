/*
 * Carries one serialized batch with its queue sequence, identifier, formation time and scope
 * version.
 */
namespace Pulse.Frontol.Core;

public record QueuedBatch(
    long Sequence,
    Guid Id,
    string Json,
    DateTimeOffset FormedAt,
    int ScopeVersion);
