/*
 * Immutable positional records that each carry a ProtocolVersion; Owned, Binding and Scope share
 * the InstallationId, SourceId and WriteEpoch fields, and Binding and Scope also share
 * ScopeVersion.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pulse.Frontol.Core;

/// <summary>
/// Synthetic is the only optional parameter and defaults to false, so callers may leave it out.
/// </summary>
public record Activation(
    int ProtocolVersion,
    string Code,
    string ClientNonce,
    string DatabaseIdentity,
    string FrontolVersion,
    string AgentVersion,
    bool Synthetic = false);

public record Owned(
    int ProtocolVersion,
    Guid InstallationId,
    Guid SourceId,
    int WriteEpoch);

public record Binding(
    int ProtocolVersion,
    Guid InstallationId,
    Guid SourceId,
    int WriteEpoch,
    int ScopeVersion,
    string AccessToken,
    string Timezone,
    string Status);

public record Scope(
    int ProtocolVersion,
    Guid InstallationId,
    Guid SourceId,
    int WriteEpoch,
    int ScopeVersion,
    bool Accepted,
    string ConsentVersion,
    Register[] Registers);
