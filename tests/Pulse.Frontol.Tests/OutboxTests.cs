/*
 * Tests Outbox, which queues receipts as JSON batches under a binding. First returns the oldest
 * batch, and Acknowledge settles it once the Ack's counts add up. A receipt enqueued again is
 * queued only if its content hash changed, and then it carries the next revision. The tests also
 * check that rebinding archives pending batches, that the size limit refuses an enqueue, and that
 * Receipt.Normalize hashes content only and rejects inconsistent receipts.
 */
using Pulse.Frontol.Core;

namespace Pulse.Frontol.Tests;

public class OutboxTests
{
    static readonly Binding Bound = new(1, Guid.NewGuid(), Guid.NewGuid(), 1, 0, Wire.Nonce(), "Europe/Moscow", "paired");
    /// <summary>
    /// Source reuses Bound's installation and source ids so enqueues under Bound match it.
    /// </summary>
    static readonly SourceStatus Source = new(1, Bound.InstallationId, Bound.SourceId, 1, 1, "paired", "Europe/Moscow", true, true, true, false, false, []);

    /// <summary>
    /// Each outbox opens a file in its own temporary directory, so tests share no queue.
    /// </summary>
    static Outbox Open(long limit = 262144000) => new(Stands.TemporaryPath("outbox.sqlite3"), limit);

    /// <summary>
    /// The whole batch length goes in the first count and zeros in the other two, so the three
    /// counts sum to the batch's receipt count as Acknowledge requires.
    /// </summary>
    static Batch Next(Outbox outbox)
    {
        var queued = outbox.First()!;
        var batch = Wire.Parse<Batch>(queued.Json);
        outbox.Acknowledge(queued, new Ack(1, queued.Id, batch.Receipts.Length, 0, 0), DateTimeOffset.UtcNow);
        return batch;
    }

    [Fact]
    public void AReceiptSeenAgainIsQueuedOnlyWhenItChanged()
    {
        using var outbox = Open();
        var receipt = Stands.Sale();
        outbox.Enqueue(Bound, Source, [receipt], [], "incremental", DateTimeOffset.UtcNow);
        // Only ObservedAt differs, and the hash ignores it, so nothing new is queued.
        outbox.Enqueue(Bound, Source, [receipt with { ObservedAt = DateTimeOffset.UtcNow }], [], "incremental", DateTimeOffset.UtcNow);
        Assert.Equal(1, outbox.PendingCount);
        Assert.Equal(1, Next(outbox).Receipts.Single().Revision);
        // A changed document number changes the hash, so the receipt is queued again at revision
        // 2.
        outbox.Enqueue(Bound, Source, [receipt with { DocumentNumber = "8" }], [], "incremental", DateTimeOffset.UtcNow);
        Assert.Equal(2, Next(outbox).Receipts.Single().Revision);
    }

    [Fact]
    public void AnAckWhoseCountsDoNotAddUpIsRefused()
    {
        using var outbox = Open();
        outbox.Enqueue(Bound, Source, [Stands.Sale()], [], "incremental", DateTimeOffset.UtcNow);
        var queued = outbox.First()!;
        // For one receipt, counts of 1 and 1 sum to two, so the ack is refused and the batch stays
        // pending.
        Assert.Equal("invalid_ack", Assert.Throws<AgentFault>(() => outbox.Acknowledge(queued, new Ack(1, queued.Id, 1, 1, 0), DateTimeOffset.UtcNow)).Code);
        Assert.Equal(1, outbox.PendingCount);
    }

    [Fact]
    public void ANewBindingArchivesTheOldQueue()
    {
        using var outbox = Open();
        outbox.Bind(Bound);
        outbox.Enqueue(Bound, Source, [Stands.Sale()], [], "incremental", DateTimeOffset.UtcNow);
        // A different source id is a new binding, so the pending batch is archived rather than
        // sent under it.
        outbox.Bind(Bound with { SourceId = Guid.NewGuid() });
        Assert.Equal((0, 1), (outbox.PendingCount, outbox.ArchivedCount));
    }

    [Fact]
    public void TheLimitRefusesMoreBatches()
    {
        // Even one batch exceeds a limit of 1000, so the first enqueue already fails.
        using var outbox = Open(1000);
        Assert.Equal("outbox_limit", Assert.Throws<AgentFault>(() => outbox.Enqueue(Bound, Source, [Stands.Sale()], [], "incremental", DateTimeOffset.UtcNow)).Code);
    }

    [Fact]
    public void NormalizeHashesContentOnlyAndRefusesInconsistentReceipts()
    {
        var receipt = Stands.Sale().Normalize();
        // Revision and ObservedAt are left out of the hash, while DocumentNumber is part of it.
        Assert.Equal(receipt.ContentHash, (receipt with { Revision = 5, ObservedAt = DateTimeOffset.UtcNow.AddMinutes(1) }).Normalize().ContentHash);
        Assert.NotEqual(receipt.ContentHash, (receipt with { DocumentNumber = "8" }).Normalize().ContentHash);
        // Each case fails with its own code: a currency other than RUB, a closed receipt without
        // CompletedAt, items of 10.00 against a total of 11.00, and payments of 9.00 against
        // 10.00.
        foreach (var (bad, code) in new[]
        {
            (receipt with { Currency = "USD" }, "invalid_receipt"),
            (receipt with { CompletedAt = null }, "invalid_receipt"),
            (receipt with { TotalAmount = "11.00", Payments = [receipt.Payments![0] with { Amount = "11.00" }] }, "item_totals"),
            (receipt with { Payments = [receipt.Payments![0] with { Amount = "9.00" }] }, "payment_totals"),
        })
            Assert.Equal(code, Assert.Throws<AgentFault>(() => bad.Normalize()).Code);
    }
}
