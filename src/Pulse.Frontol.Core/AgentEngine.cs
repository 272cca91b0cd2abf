/*
 * Runs one collection cycle for a bound agent. It checks the local binding and pause flag, fetches
 * the server's view of the source and rejects any identity, timezone, register or mapping
 * difference, then reads each register page by page into the outbox under a resumable checkpoint.
 * It then uploads up to five queued batches, sends a heartbeat, and turns the outbox suspension
 * code or the upload result into the reported state. Listed fault codes become outbox suspensions;
 * other faults propagate. The outbox persists across cycles, and its suspension is cleared and
 * worked out again on every cycle.
 */
using System.Diagnostics;

namespace Pulse.Frontol.Core;
public sealed class AgentEngine(ApiClient client, Outbox outbox, IReceiptReader reader, TimeProvider? time = null)
{
    readonly TimeProvider clock = time ?? TimeProvider.System;
    public async Task<LocalStatus> Cycle(AgentConfiguration config, CancellationToken ct)
    {
        var started = Stopwatch.StartNew();
        using var process = Process.GetCurrentProcess();
        var cpuAtStart = process.TotalProcessorTime;
        // Mapping counts as ready when the reader and the server both report a verified mapping,
        // or when the reader supports pilot mapping and the server allows pilot collection.
        bool MappingReady(SourceStatus status) => reader.MappingVerified && status.MappingVerified || reader.PilotMappingSupported && status.PilotCollection;
        // CPU percent is process CPU time over wall time per core. For example, 500 ms of CPU over
        // 1000 ms on 4 cores gives 500/1000/4*100 = 12.5. Math.Max keeps the divisor at least 1
        // ms.
        LocalStatus Status(string status, string code) => new(status, clock.GetUtcNow(), outbox.LastRead, outbox.LastUpload, outbox.PendingCount, outbox.ArchivedCount, outbox.StoredBytes, code, started.ElapsedMilliseconds, Environment.WorkingSet, Math.Clamp((process.TotalProcessorTime - cpuAtStart).TotalMilliseconds / Math.Max(1, started.Elapsed.TotalMilliseconds) / Environment.ProcessorCount * 100, 0, 100));
        // Clearing first means the server response in this cycle decides every suspension again.
        outbox.ClearSuspension();
        if (config.Binding is not { } binding)
        {
            outbox.Suspend("binding_required");
            return Status(AgentStates.PairingRequired, "binding_required");
        }
        // A paused agent returns before Bind, so it does no reading, uploading or Cleanup.
        if (config.Paused) return Status("paused", "paused");
        outbox.Bind(binding);
        try
        {
            var source = await client.Status(binding.AccessToken, ct);
            ValidateOwned(source, binding);
            // An unpaired source is raised as recovery_required so the catch below suspends it the
            // same way as an API recovery fault.
            if (source.Status != "paired") throw new ApiFault("recovery_required", 409);
            if (!Equals(source.Timezone, binding.Timezone)) throw new AgentFault("timezone_mismatch");
            if (!SameRegisters(source.Registers, config.Registers)) throw new AgentFault("register_mismatch");
            if (!MappingReady(source))
                throw new AgentFault("mapping_required");
            await reader.ValidateProfile(ct);
            // These suspensions do not throw. Reading is skipped because Suspended is no longer
            // null, and the code becomes the reported state.
            if (!source.SubscriptionActive) outbox.Suspend("subscription_required");
            if (!source.CollectionAllowed) outbox.Suspend("access_paused");
            outbox.ArchiveIncompatible(source.ScopeVersion, clock.GetUtcNow());
            if (outbox.Suspended is null)
            {
                foreach (var register in source.Registers)
                {
                    // Changing any of the four values gives a new fingerprint, so a saved
                    // checkpoint for the old coverage is not resumed.
                    var fingerprint = Wire.Hash($"{register.ExternalId}|{register.BaselineId}|{register.CoverageStart:O}|{register.CoverageEnd:O}");
                    // A single last_scan key serves every register. The fingerprint check stops
                    // one register from resuming another's cursor.
                    var saved = outbox.Get("last_scan") is { } text ? Wire.Parse<ScanCheckpoint>(text) : null;
                    // Only an unfinished checkpoint with a matching fingerprint is resumed.
                    // Otherwise the scan starts at cursor 0 with a fresh scan id.
                    var cursor = saved is { Done: false } && saved.Fingerprint == fingerprint ? saved : new(fingerprint, Guid.NewGuid(), 0, false);
                    ScanPage page;
                    do
                    {
                        page = await reader.Read(register, cursor.Cursor, binding.Timezone, ct);
                        if (page.Receipts.Any(r => r.RegisterExternalId != register.ExternalId)) throw new AgentFault("identity_mismatch");
                        // The checkpoint stored with each page holds page.LastId, so a later cycle
                        // resumes after the last enqueued page.
                        EnqueuePage(binding, source, page.Receipts, "incremental", false, "last_scan", Wire.Serialize(new ScanCheckpoint(fingerprint, cursor.ScanId, page.LastId, false)));
                        cursor = new(fingerprint, cursor.ScanId, page.LastId, false);
                    } while (page.More);
                    // This empty-receipt batch closes the register's coverage and stores a Done
                    // checkpoint, so the next cycle starts a new scan.
                    outbox.Enqueue(binding, source, [], [new(register.ExternalId, register.BaselineId, cursor.ScanId, 0, 1, register.CoverageStart, register.CoverageEnd, true)], "incremental", clock.GetUtcNow(), true, "last_scan", Wire.Serialize(new ScanCheckpoint(fingerprint, cursor.ScanId, cursor.Cursor, true)));
                }
                // last_read is updated only when every register was scanned without a fault.
                outbox.Set("last_read", Wire.Serialize(clock.GetUtcNow()));
            }
        }
        catch (ApiFault f) when (f.Code is "duplicate_submit_id" or "bad_request" or "recovery_required") { outbox.Suspend("recovery_required"); }
        catch (AgentFault f) when (RequiresPairing(f.Code)) { outbox.Suspend(f.Code); }
        // Pairing codes map to PairingRequired and any other suspension code is reported as is.
        // Otherwise a successful upload gives Working, or PairingRequired when the reader supports
        // no mapping, and a failed upload gives Offline.
        var state = outbox.Suspended switch
        {
            "binding_required" => AgentStates.PairingRequired,
            { } code when RequiresPairing(code) => AgentStates.PairingRequired,
            not null => outbox.Suspended,
            _ when await Drain(binding, ct) => !reader.MappingVerified && !reader.PilotMappingSupported ? AgentStates.PairingRequired : AgentStates.Working,
            _ => AgentStates.Offline
        };
        outbox.Cleanup(clock.GetUtcNow());
        return Status(state, state is AgentStates.Offline or AgentStates.Working ? null : state);
    }
    /// <summary>
    /// When a batch is payload_too_large, the receipts are split in half recursively; for example
    /// 10 becomes 5 and 5, and a 5 that is still too large becomes 2 and 3. A single receipt that
    /// is too large rethrows, and Cycle turns that into a pairing suspension.
    /// </summary>
    void EnqueuePage(Binding binding, SourceStatus source, Receipt[] receipts, string purpose, bool force, string? key, string? checkpoint)
    {
        try { outbox.Enqueue(binding, source, receipts, [], purpose, clock.GetUtcNow(), force, key, checkpoint); }
        catch (AgentFault fault) when (fault.Code == "payload_too_large" && receipts.Length > 1)
        {
            var half = receipts.Length / 2;
            // The first half stores a "retry_page" checkpoint at cursor 0. Only the second half
            // carries the caller's checkpoint.
            EnqueuePage(binding, source, receipts[..half], purpose, force, key, Wire.Serialize(new ScanCheckpoint("retry_page", Guid.NewGuid(), 0, false)));
            EnqueuePage(binding, source, receipts[half..], purpose, force, key, checkpoint);
        }
    }
    async Task<bool> Drain(Binding binding, CancellationToken ct)
    {
        // At most five batches are uploaded per cycle, and the loop stops early once the queue is
        // empty.
        for (var sent = 0; sent < 5; sent++)
        {
            var queued = outbox.First(); if (queued is null) break;
            try { outbox.Acknowledge(queued, await client.Upload(queued.Json, binding.AccessToken, ct), clock.GetUtcNow()); }
            catch (HttpRequestException) { return false; }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return false; }
            catch (ApiFault f) when (f.Code is "scope_mismatch" or "recovery_required") { outbox.Archive(queued, f.Code); throw; }
        }
        // The recovery id is read before the heartbeat and cleared only after the heartbeat
        // succeeds.
        var recovery = outbox.RecoveryId;
        try { await client.Heartbeat(new(1, binding.InstallationId, binding.SourceId, binding.WriteEpoch, outbox.LastRead, outbox.PendingCount, recovery is not null, recovery, null), binding.AccessToken, ct); }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return false; }
        if (recovery is not null) outbox.ClearRecovery();
        return true;
    }
    static bool RequiresPairing(string code) => code is "identity_mismatch" or "timezone_mismatch" or "register_mismatch" or "payload_too_large"
        or "invalid_response" or "key_unavailable" or "endpoint_not_secure" or "mapping_required";
    /// <summary>
    /// The registers are compared as sorted (ExternalId, Name) pairs, so order does not matter but
    /// duplicate counts must match.
    /// </summary>
    static bool SameRegisters(RegisterStatus[] remote, Register[] local) => remote.Select(r => (r.ExternalId, r.Name)).Order().SequenceEqual(local.Select(r => (r.ExternalId, r.Name)).Order());
    static void ValidateOwned(SourceStatus source, Binding binding)
    {
        if (source.ProtocolVersion != 1 || source.SourceId != binding.SourceId || source.InstallationId != binding.InstallationId || source.WriteEpoch != binding.WriteEpoch)
            throw new AgentFault("identity_mismatch");
        // A null register list or one longer than 64 entries is rejected.
        if (source.Registers is null || source.Registers.Length > 64) throw new AgentFault("invalid_response");
    }
}
