using Pulse.Frontol.Core;
using Pulse.Frontol.Firebird;

namespace Pulse.Frontol.Tests;

// The service's cycle as AgentWorker joins it: the real ApiClient, Outbox and FrontolReader, against the stand-ins.
public class AgentEngineTests
{
    static Task<LocalStatus> Cycle(ApiClient api, Outbox outbox, AgentConfiguration config, IReceiptReader? reader = null) =>
        new AgentEngine(api, outbox, reader ?? new FrontolReader(config.Database, config.PilotMode, true)).Cycle(config, default);

    static async Task<Receipt> Queue(ApiClient api, Outbox outbox, Binding binding)
    {
        var sale = Stands.Sale();
        outbox.Enqueue(binding, await api.Status(binding.AccessToken), [sale], [], "incremental", DateTimeOffset.UtcNow);
        return sale;
    }

    [Fact]
    public async Task CycleUploadsTheFrontolReceiptsOnceWithACompleteBaselinePerRegister()
    {
        using var api = new ApiClient(Stands.Server);
        var config = await Stands.Connect(api);
        using var outbox = new Outbox(Stands.TemporaryPath("outbox.sqlite3"));
        var status = await Cycle(api, outbox, config);
        Assert.Equal(("working", 0), (status.State, status.PendingBatches));
        Assert.NotNull(status.LastSuccessfulCollectionAt);

        var held = await Stands.Held(config.Binding!.SourceId);
        var receipts = held.GetProperty("receipts").EnumerateArray().ToArray();
        Assert.Equal(98 + 20 + 1, receipts.Length);
        var sale = receipts.Single(r => r.GetProperty("external_document_id").GetString() == "00000000-0000-4000-8000-000000000001");
        Assert.Equal((2, 2), (sale.GetProperty("items").GetArrayLength(), sale.GetProperty("payments").GetArrayLength()));
        var complete = held.GetProperty("baselines").EnumerateArray().Where(b => b.GetProperty("complete").GetBoolean());
        Assert.Equal(["1", "2"], complete.Select(b => b.GetProperty("register_external_id").GetString()).Order());
        Assert.All((await api.Status(config.Binding.AccessToken)).Registers, r => Assert.True(r.BaselineComplete));

        Assert.Equal("working", (await Cycle(api, outbox, config)).State);
        held = await Stands.Held(config.Binding.SourceId);
        Assert.Equal((119, 0), (held.GetProperty("applied").GetInt32(), held.GetProperty("duplicate").GetInt32()));
    }

    // Records where each page read starts; fails the read it is told to, as a lost database connection would.
    sealed class Interrupted(IReceiptReader reader, int failAt = 0) : IReceiptReader
    {
        public List<long> From { get; } = [];
        public bool MappingVerified => reader.MappingVerified;
        public Task<ScanPage> Read(RegisterStatus register, long afterId, string timezone, CancellationToken ct)
        {
            From.Add(afterId);
            return From.Count == failAt ? throw new TimeoutException() : reader.Read(register, afterId, timezone, ct);
        }
    }

    [Fact]
    public async Task AnInterruptedScanResumesAtItsCheckpoint()
    {
        using var api = new ApiClient(Stands.Server);
        var config = await Stands.Connect(api);
        using var outbox = new Outbox(Stands.TemporaryPath("outbox.sqlite3"));
        var frontol = new FrontolReader(config.Database, config.PilotMode, true);
        var first = new Interrupted(frontol, failAt: 2);
        await Assert.ThrowsAsync<TimeoutException>(() => Cycle(api, outbox, config, first));
        var second = new Interrupted(frontol);
        Assert.Equal("working", (await Cycle(api, outbox, config, second)).State);
        Assert.Equal([0, 194], first.From);
        Assert.Equal([194, 0], second.From);
    }

    [Fact]
    public async Task PausedCycleReadsAsksAndUploadsNothing()
    {
        var binding = new Binding(1, Guid.NewGuid(), Guid.NewGuid(), 1, 1, Wire.Nonce(), "Europe/Moscow", "paired");
        var config = new AgentConfiguration(new Uri("https://localhost:1/"), Stands.Database() with { Port = 1 }, Stands.Registers, binding, Paused: true);
        using var api = new ApiClient(config.Server);
        using var outbox = new Outbox(Stands.TemporaryPath("outbox.sqlite3"));
        outbox.Enqueue(binding, new SourceStatus(1, binding.InstallationId, binding.SourceId, 1, 1, "paired", "Europe/Moscow", true, true, true, false, false, []),
            [Stands.Sale()], [], "incremental", DateTimeOffset.UtcNow);
        var status = await Cycle(api, outbox, config);
        Assert.Equal(("paused", 1), (status.State, status.PendingBatches));
    }

    [Fact]
    public async Task CycleRefusesOtherRegistersAndAMappingNotAllowed()
    {
        using var api = new ApiClient(Stands.Server);
        var config = await Stands.Connect(api);
        using var outbox = new Outbox(Stands.TemporaryPath("outbox.sqlite3"));
        var status = await Cycle(api, outbox, config with { Registers = [Stands.Registers[0]] });
        Assert.Equal(("pairing_required", "register_mismatch"), (status.State, outbox.Suspended));
        status = await Cycle(api, outbox, config, new FrontolReader(config.Database, false, false));
        Assert.Equal(("pairing_required", "mapping_required"), (status.State, outbox.Suspended));
        Assert.Equal(0, (await Stands.Held(config.Binding!.SourceId)).GetProperty("applied").GetInt32());
        // Each cycle starts unsuspended: once the cause is gone, the same outbox collects again.
        Assert.Equal("working", (await Cycle(api, outbox, config)).State);
    }

    [Fact]
    public async Task UnreachableServiceKeepsTheQueueForTheNextCycle()
    {
        using var api = new ApiClient(Stands.Server);
        var config = await Stands.Connect(api);
        using var outbox = new Outbox(Stands.TemporaryPath("outbox.sqlite3"));
        var sale = await Queue(api, outbox, config.Binding!);
        var offline = config with { Server = new Uri("https://localhost:1/") };
        using (var unreachable = new ApiClient(offline.Server))
            await Assert.ThrowsAsync<HttpRequestException>(() => Cycle(unreachable, outbox, offline));
        Assert.Equal(1, outbox.PendingCount);
        Assert.Equal("working", (await Cycle(api, outbox, config)).State);
        var receipts = (await Stands.Held(config.Binding!.SourceId)).GetProperty("receipts").EnumerateArray();
        Assert.Contains(receipts, r => r.GetProperty("external_document_id").GetGuid() == sale.ExternalDocumentId);
    }

    [Fact]
    public async Task BatchOfAnOlderScopeIsArchivedAndTheHeartbeatReportsRecovery()
    {
        using var api = new ApiClient(Stands.Server);
        var config = await Stands.Connect(api);
        var binding = config.Binding!;
        using var outbox = new Outbox(Stands.TemporaryPath("outbox.sqlite3"));
        await Queue(api, outbox, binding);
        await api.Scope(new Scope(1, binding.InstallationId, binding.SourceId, binding.WriteEpoch, 2, true, "1", config.Registers), binding.AccessToken);
        var result = await Cycle(api, outbox, config);
        Assert.Equal(("working", 1), (result.State, result.ArchivedBatches));
        var heartbeat = (await Stands.Held(binding.SourceId)).GetProperty("heartbeat");
        Assert.True(heartbeat.GetProperty("recovery_needed").GetBoolean());
        Assert.NotNull(heartbeat.GetProperty("recovery_id").GetString());
        Assert.Null(outbox.RecoveryId);
    }
}
