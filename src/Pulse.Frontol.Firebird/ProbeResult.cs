/*
 * Describes a database probe: engine, protocol, registers found, timing, query count.
 */
using FirebirdSql.Data.FirebirdClient;
using Pulse.Frontol.Core;

namespace Pulse.Frontol.Firebird;

public record ProbeResult(string EngineVersion, string NetworkProtocol, Register[] Registers, long ElapsedMilliseconds, int QueryCount);
