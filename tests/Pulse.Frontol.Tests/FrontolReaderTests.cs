/*
 * Exercises FrontolReader against the database named by Stands' settings, and
 * FrontolPilotMapping.Normalize on pages built in memory. Read takes a register window and a last
 * id. It returns normalised receipts, a More flag and a LastId, and the next call continues from
 * that LastId. The in-memory pages give every document one item line and one payment row, so each
 * fault case changes just one field of an otherwise valid sale.
 */
using Pulse.Frontol.Core;
using Pulse.Frontol.Firebird;

namespace Pulse.Frontol.Tests;

public class FrontolReaderTests
{
    /// <summary>
    /// The window is the seven days ending today, counted inclusively from today-6. Today is read
    /// from the clock of the configured time zone, so near midnight it can differ from the UTC
    /// date.
    /// </summary>
    static RegisterStatus Window(string register)
    {
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(Stands.Timezone)).DateTime);
        return new RegisterStatus(register, "Касса " + register, Guid.NewGuid(), "full", today.AddDays(-6), today, null, false);
    }

    /// <summary>
    /// Builds a fixed GUID by zero-padding the id into the last twelve digits, so 4 gives
    /// 00000000-0000-4000-8000-000000000004.
    /// </summary>
    static Guid Document(int id) => Guid.Parse($"00000000-0000-4000-8000-{id:D12}");

    [Fact]
    public async Task ProbeFindsTheEngineAndTheRegisters()
    {
        var probe = await new FrontolReader(Stands.Database()).Probe(default);
        Assert.Equal(("2.1.7", "TCPv4"), (probe.EngineVersion, probe.NetworkProtocol));
        Assert.Equal(Stands.Registers, probe.Registers);
    }

    [Fact]
    public async Task ReadNormalisesAPageAndContinuesFromItsLastId()
    {
        var reader = new FrontolReader(Stands.Database(), false, true);
        var register = Window("1");
        // A last id of 0 starts at the beginning of the register's documents.
        var page = await reader.Read(register, 0, Stands.Timezone, default);
        Assert.True(page.More);
        Assert.Equal(98, page.Receipts.Length); // 100 documents less the training and the non-fiscal one
        Assert.DoesNotContain(page.Receipts, r => r.ExternalDocumentId == Document(4) || r.ExternalDocumentId == Document(5));

        var sale = page.Receipts.Single(r => r.ExternalDocumentId == Document(1));
        // The item amounts 100.00 + 350.00 and the payments 200.00 + 250.00 both add up to the
        // 450.00 total. That is why both qualities are complete.
        Assert.Equal(("sale", "closed", "450.00", "complete", "complete"), (sale.Kind, sale.State, sale.TotalAmount, sale.ItemsQuality, sale.PaymentsQuality));
        Assert.Equal([new Item("1", "101", "Хлеб белый", "2", "шт", "100.00"), new Item("2", "103", "Сыр", "0.5", "кг", "350.00")], sale.Items);
        // Cash: 300 given less the change row (reference -2) of 100.
        Assert.Equal([new Payment("payment:1", "1", "Наличные", "200.00"), new Payment("payment:2", "2", "Банковская карта", "250.00")], sale.Payments!);
        var refund = page.Receipts.Single(r => r.ExternalDocumentId == Document(2));
        Assert.Equal(("return", "80.00", "80.00"), (refund.Kind, refund.TotalAmount, refund.Payments!.Single().Amount));
        var cancelled = page.Receipts.Single(r => r.ExternalDocumentId == Document(3));
        // A cancelled document has no CompletedAt, and its payments are reported as unavailable
        // rather than empty.
        Assert.Equal(("cancelled", null, "unavailable"), (cancelled.State, cancelled.CompletedAt, cancelled.PaymentsQuality));
        Assert.NotNull(cancelled.CancelledAt);

        // Continuing from page.LastId must return only documents not already returned, which the
        // empty intersection checks.
        var next = await reader.Read(register, page.LastId, Stands.Timezone, default);
        Assert.False(next.More);
        Assert.Equal(20, next.Receipts.Length);
        Assert.Empty(page.Receipts.Select(r => r.ExternalDocumentId).Intersect(next.Receipts.Select(r => r.ExternalDocumentId)));
    }

    [Fact]
    public async Task Firebird3ItselfIsRefused()
    {
        // The FB3 port variable points the same settings at another server. Probe refuses it, and
        // Stage keeps the stage where it stopped.
        var reader = new FrontolReader(Stands.Database("FRONTOL_DB_FB3_PORT"));
        Assert.Equal("unsupported_schema", (await Assert.ThrowsAsync<AgentFault>(() => reader.Probe(default))).Code);
        Assert.Equal("transaction_verify", reader.Stage);
    }

    /// <summary>
    /// Document n gets operations n×10 and n×10+1: a 50.00 line for product 101, and a type 40 row
    /// of 50.00 that the mapping counts as payment. LastId is the last document's id, or 0 for an
    /// empty page.
    /// </summary>
    static RawPage Page(params RawDocument[] documents) => new(documents, [.. documents.SelectMany(d => new RawOperation[]
    {
        new(d.Id * 10, d.Id, 1, "101", "1", "1", "50.00"),
        new(d.Id * 10 + 1, d.Id, 40, null!, null!, null!, null!, "1", "50.00", "0"),
    })], documents.Length == 0 ? 0 : documents[^1].Id, false, 1, 2);

    /// <summary>
    /// A register 1 document closed yesterday at noon. Its uuid comes from Document(id), and its
    /// default total of 50.00 matches Page's rows.
    /// </summary>
    static RawDocument Sale(long id, string total = "50.00") =>
        new(id, Document((int)id).ToString(), "1", 1, 0, 0, DateTime.Today.AddDays(-1), TimeSpan.FromHours(12), total, id.ToString(), 1);

    /// <summary>
    /// Normalises against one product (101), one payment method (1) and register 1's window,
    /// observed now unless a time is given.
    /// </summary>
    static ScanPage Normalize(RawPage page, DateTimeOffset? observed = null) =>
        FrontolPilotMapping.Normalize(page, [new("101", "Хлеб белый", 0)], Window("1"), Stands.Timezone, observed ?? DateTimeOffset.UtcNow, [new("1", "Наличные")]);

    [Fact]
    public void MappingRefusesDocumentsOutsideItsRules()
    {
        Assert.Single(Normalize(Page(Sale(1))).Receipts);
        // Each case breaks one rule: another register, a close date eight days back outside the
        // window, a repeated uuid, a uuid that does not parse, state 3, an observation time three
        // days in the past, or a negative total on a sale.
        foreach (var (page, observed, code) in new (RawPage, DateTimeOffset?, string)[]
        {
            (Page(Sale(1) with { Register = "2" }), null, "register_scope"),
            (Page(Sale(1) with { CloseDate = DateTime.Today.AddDays(-8) }), null, "register_scope"),
            (Page(Sale(1), Sale(2) with { Uuid = Document(1).ToString() }), null, "document_identity"),
            (Page(Sale(1) with { Uuid = "not-a-uuid" }), null, "document_identity"),
            (Page(Sale(1) with { State = 3 }), null, "unsupported_document_state"),
            (Page(Sale(1)), DateTimeOffset.UtcNow.AddDays(-3), "clock_invalid"),
            (Page(Sale(1, "-50.00")), null, "document_direction_conflict"),
        })
            Assert.Equal(code, Assert.Throws<AgentFault>(() => Normalize(page, observed)).Code);
    }

    [Fact]
    public void ItemsAreUnavailableWhenTheLinesDoNotAddUpToTheTotal()
    {
        var page = Page(Sale(1, "60.00"));
        // An extra 10.00 type 40 row raises payments to 60.00, matching the total. The items still
        // sum to 50.00, so the items are marked unavailable and dropped while payments stay
        // complete.
        page = page with { Operations = [.. page.Operations, new(99, 1, 40, null!, null!, null!, null!, "1", "10.00", "0")] };
        var receipt = Normalize(page).Receipts.Single();
        Assert.Equal(("unavailable", "complete", "60.00"), (receipt.ItemsQuality, receipt.PaymentsQuality, receipt.Payments!.Single().Amount));
        Assert.Empty(receipt.Items);
    }
}
