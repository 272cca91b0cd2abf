/*
 * Two immutable records with value equality, where Rotated repeats Rotation's installation, source
 * and write-epoch fields alongside an access token.
 */
using System;

namespace Pulse.Frontol.Core;

public record Rotation(
    int ProtocolVersion,
    Guid InstallationId,
    Guid SourceId,
    int WriteEpoch,
    Guid RotationId,
    string ClientNonce);

public record Rotated(
    string AccessToken,
    Guid InstallationId,
    Guid SourceId,
    int WriteEpoch);
