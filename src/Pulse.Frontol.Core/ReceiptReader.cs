/*
 * Defines how receipts are read from a register a page at a time, after a given id.
 */
namespace Pulse.Frontol.Core;
public record ScanPage(Receipt[] Receipts, long LastId, bool More);
public interface IReceiptReader
{
    bool MappingVerified { get; }
    /// <summary>
    /// By default, pilot mapping is unsupported and profile validation does nothing.
    /// </summary>
    public bool PilotMappingSupported => false;
    public Task ValidateProfile(CancellationToken ct) => Task.CompletedTask;
    Task<ScanPage> Read(RegisterStatus register, long afterId, string timezone, CancellationToken ct);
}
