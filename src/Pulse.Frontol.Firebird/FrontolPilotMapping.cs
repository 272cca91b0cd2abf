/*
 * Turns a raw page of documents and operations into normalized receipts for one register.
 * Normalize checks each document and throws AgentFault on scope, flag, identity, state or time
 * problems, failing the whole page. Training or non-fiscal documents are skipped. Each remaining
 * document gets its operations, sorted by id. The total comes from the document for state 1 or
 * from CancellationTotal for state 2. Items and Payments return null instead of throwing, which
 * marks that part "unavailable". Each of them first checks its result by normalizing a throwaway
 * Receipt, so these faults are caught locally.
 */
using System.Runtime.CompilerServices;
using Pulse.Frontol.Core;

namespace Pulse.Frontol.Firebird;

public static class FrontolPilotMapping
{
    public const string Profile = "frontol-6.28-fb2.1.7-pilot-v1";
    /// <summary>
    /// Indexed by a product's Measure. Items rejects any measure outside 0..23, the 24 entries
    /// here.
    /// </summary>
    private static readonly string[] Units = ["шт", "г", "кг", "т", "см", "дм", "м", "см²", "дм²", "м²", "мл", "л", "м³", "кВт·ч", "Гкал", "сут", "ч", "мин", "с", "Кбайт", "Мбайт", "Гбайт", "Тбайт", "иная"];

    /// <summary>
    /// FindSystemTimeZoneById throws if the timezone id is unknown. The returned page passes
    /// page.LastId and page.More through unchanged.
    /// </summary>
    public static ScanPage Normalize(RawPage page, RawProduct[] products, RegisterStatus register, string timezone, DateTimeOffset observed, RawPaymentType[]? paymentTypes = null)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(timezone);
        // These lookups tolerate duplicate keys. A missing key yields an empty sequence, not an
        // error.
        var operations = page.Operations.ToLookup(o => o.DocumentId);
        var catalog = products.ToLookup(p => p.Code);
        var payments = (paymentTypes ?? []).ToLookup(p => p.Code);
        var receipts = new List<Receipt>();
        // UUIDs are only deduplicated within this page.
        var uuids = new HashSet<Guid>();
        foreach (var doc in page.Documents)
        {
            // This runs before the training/non-fiscal skip, so even a skipped document outside
            // the register or its inclusive coverage dates faults the page.
            if (doc.Register != register.ExternalId || doc.CloseDate is null || DateOnly.FromDateTime(doc.CloseDate.Value) < register.CoverageStart || DateOnly.FromDateTime(doc.CloseDate.Value) > register.CoverageEnd)
            {
                throw new AgentFault("register_scope");
            }
            // Flags are validated before the skip, so any value other than 0 or 1 faults even on
            // documents that would be skipped.
            if (doc.Education is not (0 or 1) || doc.IsFiscal is not (0 or 1))
            {
                throw new AgentFault("unsupported_document_flags");
            }
            if (doc.Education == 1 || doc.IsFiscal == 0)
            {
                continue;
            }
            // An unparsable, empty or repeated UUID faults the page.
            if (!Guid.TryParse(doc.Uuid, out var uuid) || uuid == Guid.Empty || !uuids.Add(uuid))
            {
                throw new AgentFault("document_identity");
            }
            if (doc.State is not (1 or 2) || doc.ChequeType is not (0 or 1))
            {
                throw new AgentFault("unsupported_document_state");
            }
            // The time of day must lie in [0, 24h).
            if (doc.CloseTime is null || doc.CloseTime < TimeSpan.Zero || doc.CloseTime >= TimeSpan.FromDays(1))
            {
                throw new AgentFault("unsupported_document_time");
            }
            // Marked Unspecified so the register's zone, not the machine's, decides the offset.
            var unspecified = DateTime.SpecifyKind(doc.CloseDate.Value.Date + doc.CloseTime!.Value, DateTimeKind.Unspecified);
            // Times in a daylight-saving gap or overlap are rejected rather than resolved by
            // guessing.
            if (zone.IsInvalidTime(unspecified) || zone.IsAmbiguousTime(unspecified))
            {
                throw new AgentFault("unsupported_document_time");
            }
            // For example, local 10:00 in a +03:00 zone becomes 07:00 UTC.
            var closed = new DateTimeOffset(unspecified, zone.GetUtcOffset(unspecified)).ToUniversalTime();
            if (closed > observed)
            {
                throw new AgentFault("clock_invalid");
            }
            // Id order makes "last" choices deterministic, in CancellationTotal and in lines[^1]
            // of Items.
            var ops = operations[doc.Id].OrderBy(o => o.Id).ToArray();
            var total = doc.State == 1
                ? FrontolAmounts.Document(doc.Total ?? "", doc.ChequeType!.Value)
                : CancellationTotal(doc, ops);
            // A null total leaves items unavailable without trying to build them.
            var items = total is null ? null : Items(doc, ops, catalog, total);
            // Payments are only built for closed documents.
            var tenders = doc.State == 1 ? Payments(doc, ops, payments, total) : null;
            // The close instant goes to the closed slot for state 1 and to the cancelled slot for
            // state 2.
            var receipt = new Receipt(uuid, doc.Register, 1, "", doc.ChequeType == 0 ? "sale" : "return", doc.State == 1 ? "closed" : "cancelled", doc.State == 1 ? closed : null, doc.State == 2 ? closed : null, observed, doc.Number, "RUB", total, items is null ? "unavailable" : "complete", items ?? [], tenders is null ? "unavailable" : "complete", tenders ?? []).Normalize();
            receipts.Add(receipt);
        }
        return new ScanPage([.. receipts], page.LastId, page.More);
    }

    /// <summary>
    /// Prefers the amount of the last type-56 operation. Otherwise it uses the document total, but
    /// only if that total is positive. An AgentFault yields null, meaning the total is unavailable.
    /// </summary>
    private static string? CancellationTotal(RawDocument doc, RawOperation[] operations)
    {
        var reported = operations.LastOrDefault(o => o.Type == 56 && o.Amount is not null);
        try
        {
            if (reported is not null)
            {
                return FrontolAmounts.Document(reported.Amount!, doc.ChequeType!.Value);
            }
            if (doc.Total is not null)
            {
                var total = FrontolAmounts.Document(doc.Total, doc.ChequeType!.Value);
                // A total of 0.00 falls through to null.
                if (decimal.Parse(total, System.Globalization.CultureInfo.InvariantCulture) > 0)
                {
                    return total;
                }
            }
        }
        catch (AgentFault)
        {
        }
        return null;
    }

    /// <summary>
    /// Any operation type outside this accepted set makes the items unavailable, rather than
    /// half-interpreted.
    /// </summary>
    private static Item[]? Items(RawDocument doc, RawOperation[] operations, ILookup<string, RawProduct> catalog, string total)
    {
        if (operations.Any(o => o.Type is not (1 or 2 or 3 or 4 or 5 or 6 or 7 or 8 or 9 or 10 or 11 or 12 or 14 or 15 or 16 or 17 or 18 or 32 or 33 or 34 or 35 or 36 or 37 or 40 or 42 or 43 or 45 or 49 or 54 or 55 or 56 or 58 or 65 or 75 or 76 or 77 or 78 or 82 or 83 or 84 or 85 or 86 or 87 or 88 or 120 or 121)))
        {
            return null;
        }
        // Types 1 and 11 are lines; types 2 and 12 are treated below as reversals of them.
        var rows = operations.Where(o => o.Type is 1 or 2 or 11 or 12).ToArray();
        // Between 1 and 10000 rows are allowed, each with a position and a product code.
        if (rows.Length < 1 || rows.Length > 10000 || rows.Any(o => o.PositionId is null || o.ProductCode is null))
        {
            return null;
        }
        var items = new List<Item>();
        try
        {
            // Rows are grouped by the (position, product) pair. Each group must contain at least
            // one line row.
            foreach (var group in rows.GroupBy(o => (Position: o.PositionId!, Product: o.ProductCode!)))
            {
                var lines = group.Where(o => o.Type is 1 or 11).ToArray();
                if (lines.Length == 0)
                {
                    return null;
                }
                decimal quantity = 0;
                decimal amount = 0;
                foreach (var operation in group)
                {
                    var returned = operation.Type is 2 or 12;
                    // Reversal rows use the opposite sign to the cheque type: on cheque type 0 a
                    // reversal uses sign 1, on type 1 it uses 0.
                    var sign = returned ? 1 - doc.ChequeType!.Value : doc.ChequeType!.Value;
                    var count = decimal.Parse(FrontolAmounts.Quantity(operation.Quantity ?? "", sign), System.Globalization.CultureInfo.InvariantCulture);
                    var money = decimal.Parse(FrontolAmounts.Document(operation.Amount ?? "", sign), System.Globalization.CultureInfo.InvariantCulture);
                    // For example, a line of 3 for 300 plus a reversal of 1 for 100 gives quantity
                    // 2 and amount 200.
                    quantity += returned ? -count : count;
                    amount += returned ? -money : money;
                }
                // A group reversed to 0 quantity and 0 amount is dropped. A negative result, or 0
                // quantity with money left, rejects all items.
                if (quantity < 0 || amount < 0 || quantity == 0 && amount != 0)
                {
                    return null;
                }
                if (quantity > 0)
                {
                    // Catalog entries for the code must collapse to exactly one distinct (name,
                    // measure) pair.
                    var products = catalog[group.Key.Product].Select(product => (product.Name, product.Measure)).Distinct().ToArray();
                    if (products.Length != 1 || products[0].Name is not { } name || string.IsNullOrWhiteSpace(name) || products[0].Measure is not int measure || measure < 0 || measure >= Units.Length)
                    {
                        return null;
                    }
                    // The item id is the last line operation's id. Quantity drops trailing zeros
                    // and amount keeps two decimals.
                    items.Add(new Item(lines[^1].Id.ToString(System.Globalization.CultureInfo.InvariantCulture), group.Key.Product, name, Wire.Quantity(quantity.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture)), Units[measure], Wire.Money(amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))));
                }
            }
            // At most 500 items are allowed, and their amounts must sum exactly to the document
            // total.
            if (items.Count > 500 || items.Sum(i => decimal.Parse(i.Amount, System.Globalization.CultureInfo.InvariantCulture)) != decimal.Parse(total, System.Globalization.CultureInfo.InvariantCulture))
            {
                return null;
            }
            _ = new Receipt(Guid.NewGuid(), doc.Register, 1, "", "sale", "closed", DateTimeOffset.UnixEpoch, null, DateTimeOffset.UnixEpoch, null, "RUB", total, "complete", [.. items], null, null).Normalize();
            return [.. items];
        }
        catch (AgentFault)
        {
            return null;
        }
    }

    private static Payment[]? Payments(RawDocument doc, RawOperation[] operations, ILookup<string, RawPaymentType> catalog, string total)
    {
        // Type 43 rows are used if present, else type 40. Likewise type 36 is preferred over 86.
        var cash = operations.Where(o => o.Type == 43).ToArray();
        if (cash.Length == 0)
        {
            cash = operations.Where(o => o.Type == 40).ToArray();
        }
        var card = operations.Where(o => o.Type == 36).ToArray();
        if (card.Length == 0)
        {
            card = operations.Where(o => o.Type == 86).ToArray();
        }
        var rows = cash.Concat(card).ToArray();
        if (rows.Length == 0)
        {
            // With no payment rows, an empty list is only acceptable when the total is zero.
            return decimal.Parse(total, System.Globalization.CultureInfo.InvariantCulture) == 0 ? [] : null;
        }
        try
        {
            var totals = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                // The code must be an unsigned integer, but totals are keyed by the raw string, so
                // "01" and "1" stay separate.
                if (row.PaymentCode is null || !int.TryParse(row.PaymentCode, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var code) || code < 0)
                {
                    return null;
                }
                decimal amount;
                // Rows with reference "-2" always count negatively, whatever their sign or the
                // cheque type.
                if (row.PaymentReference == "-2")
                {
                    if (!decimal.TryParse(row.PaymentAmount, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var magnitude))
                    {
                        return null;
                    }
                    amount = -Math.Abs(magnitude);
                }
                else
                {
                    amount = decimal.Parse(FrontolAmounts.Document(row.PaymentAmount ?? "", doc.ChequeType!.Value), System.Globalization.CultureInfo.InvariantCulture);
                }
                totals[row.PaymentCode] = totals.GetValueOrDefault(row.PaymentCode) + amount;
            }
            // At most 100 codes are allowed, none may net negative, and together they must equal
            // the total.
            if (totals.Count > 100 || totals.Values.Any(amount => amount < 0) || totals.Values.Sum() != decimal.Parse(total, System.Globalization.CultureInfo.InvariantCulture))
            {
                return null;
            }
            // Payments are ordered by code and zero nets are dropped. The catalog name is used
            // only if exactly one distinct non-blank name exists, else a generated label.
            var payments = totals.OrderBy(pair => pair.Key, StringComparer.Ordinal).Where(pair => pair.Value != 0).Select(pair => {
                var names = catalog[pair.Key].Where(item => !string.IsNullOrWhiteSpace(item.Name)).Select(item => item.Name!).Distinct().ToArray();
                var name = names.Length == 1 ? names[0] : "Оплата " + pair.Key;
                return new Payment("payment:" + pair.Key, pair.Key, name, Wire.Money(pair.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            }).ToArray();
            _ = new Receipt(Guid.NewGuid(), doc.Register, 1, "", "sale", "closed", DateTimeOffset.UnixEpoch, null, DateTimeOffset.UnixEpoch, null, "RUB", total, "unavailable", [], "complete", payments).Normalize();
            return payments;
        }
        catch (AgentFault)
        {
            return null;
        }
    }
}
