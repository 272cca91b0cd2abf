/*
 * Reads cash-register receipts from a Firebird database inside a read-only snapshot transaction,
 * and returns either raw pages or normalized scan pages. Every public entry point opens its own
 * connection under a 25-second deadline and starts a transaction. It then confirms through Verify
 * that the transaction is read-only and runs over TCP, checks the schema with VerifySchema, runs
 * its queries and rolls back. Stage is set before each step, so a failure can be traced to the
 * step that raised it. ReadPage walks documents by an ID cursor, at most 100 per call, then loads
 * their operations and, for Read only, the matching product and payment catalog rows.
 */
using System.Diagnostics;
using FirebirdSql.Data.FirebirdClient;
using System.Globalization;
using Pulse.Frontol.Core;
using System.Threading.Tasks;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Frontol.Firebird;

/// <summary>
/// Each call builds and disposes its own connection and transaction, so the only state shared
/// between calls is the constructor settings and the Stage property.
/// </summary>
public sealed class FrontolReader : IReceiptReader
{
    private readonly DatabaseSettings databaseSettings;
    /// <summary>
    /// Together with mappingApproved, this flag is checked only by Read: either one being true lets
    /// Read normalize pages.
    /// </summary>
    private readonly bool pilotAllowed;
    private readonly bool mappingApproved;

    /// <summary>
    /// Stage starts as "input_validation", so a scan_window fault thrown before any connection
    /// opens reports that stage.
    /// </summary>
    public FrontolReader(DatabaseSettings settings, bool allowPilot = false, bool approvedMapping = false) { databaseSettings = settings; pilotAllowed = allowPilot; mappingApproved = approvedMapping; Stage = "input_validation"; }
    /// <summary>
    /// Removes duplicate codes, sorts them ordinally and splits them into chunks of 500. For
    /// example, 1,201 distinct codes give batches of 500, 500 and 201. Empty input gives an empty
    /// array.
    /// </summary>
    public static string[][] CatalogCodeBatches(IEnumerable<string> codes) => codes.Distinct(StringComparer.Ordinal).OrderBy(code => code, StringComparer.Ordinal).Chunk(500).ToArray();
    public string Stage { get; private set; }
    public bool MappingVerified => mappingApproved;
    public bool PilotMappingSupported => pilotAllowed;
    private FbConnection Connection() => FirebirdRuntime.CreateConnection(databaseSettings);
    /// <summary>
    /// Concurrency gives a snapshot view and Read makes the transaction read-only. NoWait makes a
    /// lock conflict fail at once instead of blocking until the deadline.
    /// </summary>
    private static FbTransactionOptions Options => new() { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Read };

    private static FbCommand Command(FbConnection connection, FbTransaction transaction, string sql, params (string Name, object Value)[] values)
    {
        // This 15-second limit applies to each statement, while the callers' linked token caps the
        // whole operation at 25 seconds.
        var command = new FbCommand(sql, connection, transaction) { CommandTimeout = 15 };
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        return command;
    }

    private static async Task<(string Engine, string Transport)> Verify(FbConnection connection, FbTransaction tx, CancellationToken ct)
    {
        using var command = Command(connection, tx, "SELECT RDB$GET_CONTEXT('SYSTEM','ENGINE_VERSION'), RDB$GET_CONTEXT('SYSTEM','NETWORK_PROTOCOL'),\n    M.MON$READ_ONLY, M.MON$ISOLATION_MODE FROM MON$TRANSACTIONS M WHERE M.MON$TRANSACTION_ID=CURRENT_TRANSACTION");
        await using var r = await command.ExecuteReaderAsync(ct);
        // Faults when no row comes back, when read-only or isolation mode is not 1, or when the
        // protocol is null or does not start with "TCP". A non-TCP connection is therefore refused
        // even if the transaction itself is read-only.
        if (!await r.ReadAsync(ct) || r.GetInt32(2) != 1 || r.GetInt32(3) != 1 || r.IsDBNull(1) || !r.GetString(1).StartsWith("TCP", StringComparison.Ordinal)) throw new AgentFault("read_only_verification");
        var engine = r.GetString(0).Trim();
        FrontolDatabaseProfile.ValidateEngine(engine);
        return (engine, r.GetString(1).Trim());
    }

    public async Task<ProbeResult> Probe(CancellationToken ct)
    {
        var timer = Stopwatch.StartNew();
        // The linked source keeps the caller's cancellation and adds a 25-second cap. Reassigning
        // ct makes every later await use the combined token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        ct = deadline.Token;
        await using var connection = Connection();
        Stage = "connection_open";
        await connection.OpenAsync(ct);
        Stage = "transaction_start";
        await using var tx = await connection.BeginTransactionAsync(Options, ct);
        Stage = "transaction_verify";
        var verified = await Verify(connection, tx, ct);
        await VerifySchema(connection, tx, ct);
        Stage = "registers_read";
        // FIRST 65 reads one row past the allowed 64, so a 65th row proves the limit is exceeded
        // without scanning the whole table.
        using var registers = Command(connection, tx, "SELECT FIRST 65 ID,NAME FROM RMK ORDER BY ID");
        var result = new List<Register>();
        // A null register name is replaced by a label built from the register ID.
        await using (var r = await registers.ExecuteReaderAsync(ct)) while (await r.ReadAsync(ct)) result.Add(new(r.GetInt32(0).ToString(CultureInfo.InvariantCulture), r.IsDBNull(1) ? $"Касса {r.GetInt32(0)}" : r.GetString(1).Trim()));
        // Zero registers is a fault as well as more than 64.
        if (result.Count is < 1 or > 64) throw new AgentFault("register_limit");
        Stage = "snapshot_finish";
        // Nothing was written, so the rollback only ends the snapshot.
        await tx.RollbackAsync(ct);
        // The final 3 matches the three statements run here: the verification query, the metadata
        // query and the register query.
        return new(verified.Engine, verified.Transport, result.ToArray(), timer.ElapsedMilliseconds, 3);
    }

    /// <summary>
    /// Reads column metadata for five tables as "TABLE.FIELD" names with type, subtype and scale. A
    /// null subtype or scale is read as 0. The returned flag is used only by ReadPage to decide
    /// whether the payment catalog may be queried.
    /// </summary>
    private async Task<bool> VerifySchema(FbConnection connection, FbTransaction tx, CancellationToken ct)
    {
        Stage = "metadata_read";
        using var metadata = Command(connection, tx, """
SELECT TRIM(F.RDB$RELATION_NAME),TRIM(F.RDB$FIELD_NAME),D.RDB$FIELD_TYPE,
    COALESCE(D.RDB$FIELD_SUB_TYPE,0),COALESCE(D.RDB$FIELD_SCALE,0)
FROM RDB$RELATION_FIELDS F JOIN RDB$FIELDS D ON D.RDB$FIELD_NAME=F.RDB$FIELD_SOURCE
WHERE F.RDB$RELATION_NAME IN ('DOCUMENT','RMK','TRANZT','SPRT','PAYMENT')
""");
        var fields = new List<DatabaseField>();
        await using (var r = await metadata.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) fields.Add(new(r.GetString(0) + "." + r.GetString(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4)));
        FrontolDatabaseProfile.ValidateFields(fields);
        return FrontolDatabaseProfile.SupportsPaymentCatalog(fields);
    }

    /// <summary>
    /// Runs the same verification path as Probe without reading registers, and throws if the
    /// transaction or schema checks fail.
    /// </summary>
    public async Task ValidateProfile(CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        ct = deadline.Token;
        await using var connection = Connection();
        Stage = "connection_open";
        await connection.OpenAsync(ct);
        Stage = "transaction_start";
        await using var tx = await connection.BeginTransactionAsync(Options, ct);
        Stage = "transaction_verify";
        await Verify(connection, tx, ct);
        await VerifySchema(connection, tx, ct);
        Stage = "snapshot_finish";
        await tx.RollbackAsync(ct);
    }

    /// <summary>
    /// Passes catalog=false, so no product or payment queries run and only the page is returned.
    /// </summary>
    public async Task<RawPage> ReadRawPage(RegisterStatus register, long afterId, CancellationToken ct) => (await ReadPage(register, afterId, false, ct)).Page;

    private async Task<(RawPage Page, RawProduct[] Products, RawPaymentType[] PaymentTypes)> ReadPage(RegisterStatus register, long afterId, bool catalog, CancellationToken ct)
    {
        // afterId must be non-negative. ExternalId must be plain digits, since NumberStyles.None
        // rejects signs and whitespace, and must be at least 1. The window may span at most seven
        // calendar days inclusive: a Monday start with a Sunday end gives a difference of 6 and
        // passes, while an eighth day fails.
        if (afterId < 0 || !int.TryParse(register.ExternalId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id < 1 || register.CoverageEnd < register.CoverageStart || register.CoverageEnd.DayNumber - register.CoverageStart.DayNumber > 6) throw new AgentFault("scan_window");
        var timer = Stopwatch.StartNew();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        ct = deadline.Token;
        await using var connection = Connection();
        Stage = "connection_open";
        await connection.OpenAsync(ct);
        Stage = "transaction_start";
        await using var tx = await connection.BeginTransactionAsync(Options, ct);
        Stage = "transaction_verify";
        await Verify(connection, tx, ct);
        var fieldsSupported = await VerifySchema(connection, tx, ct);
        Stage = "documents_read";
        // FIRST 101 fetches one row past the page size of 100 so truncation can be detected. Dates
        // are bound at midnight, and both bounds are inclusive.
        using var headers = Command(connection, tx, """
SELECT FIRST 101 D.ID,D.UUID,D.RMKID,D.STATE,D.CHEQUETYPE,D.EDUCATION,D.CLOSEDATE,D.CLOSETIME,
    CAST(CAST(D.SUMMWD AS NUMERIC(18,2)) AS VARCHAR(32)),D.CHEQUENUMBER,D.ISFISCAL
FROM DOCUMENT D WHERE D.ID>@cursor AND D.RMKID=@register AND D.CLOSEDATE>=@start AND D.CLOSEDATE<=@end
    AND D.STATE IN (1,2) AND D.CHEQUETYPE IN (0,1) ORDER BY D.ID
""", ("@cursor", afterId), ("@register", id), ("@start", register.CoverageStart.ToDateTime(TimeOnly.MinValue)), ("@end", register.CoverageEnd.ToDateTime(TimeOnly.MinValue)));
        var documents = new List<RawDocument>();
        await using (var reader = await headers.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct)) documents.Add(new(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture), Text(reader, 1), Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture)!, reader.GetInt32(3), reader.IsDBNull(4)?null:reader.GetInt32(4), reader.IsDBNull(5)?null:reader.GetInt32(5), reader.IsDBNull(6)?null:reader.GetDateTime(6), reader.IsDBNull(7)?null:reader.GetValue(7) switch { TimeSpan value => value, DateTime value => value.TimeOfDay, _ => throw new AgentFault("unsupported_time_type") }, Text(reader, 8), Text(reader, 9), reader.IsDBNull(10)?null:reader.GetInt32(10)));
        var truncated = documents.Count == 101;
        // The 101st row is dropped so the cursor lands on the 100th ID. For example, IDs 11 to 111
        // keep 11 to 110, and the next call starts after 110.
        if (truncated) documents.RemoveAt(100);
        var operations = new List<RawOperation>();
        if (documents.Count > 0)
        {
            Stage = "operations_read";
            // One named parameter is made per document (@d0 to @d99). Only the placeholders are
            // joined into the SQL text; the IDs themselves are bound as values.
            var ids = documents.Select((_, index) => "@d" + index).ToArray();
            // The CASE columns expose product code, position and quantity only for the listed item
            // types, and expose the info, sum and price columns only for types 36, 40, 43 and 86.
            // Type 56 gets only the sum. Reading FIRST 10001 rows detects overflow.
            using var operationCommand = Command(connection, tx, "SELECT FIRST 10001 T.ID,T.DOCUMENTID,T.TRANZTYPE,\n    CASE WHEN T.TRANZTYPE IN (1,2,6,11,12,16,38,39) THEN T.WARECODE ELSE NULL END,\n    CASE WHEN T.TRANZTYPE IN (1,2,6,11,12,16,38,39) THEN T.POSID ELSE NULL END,\n    CASE WHEN T.TRANZTYPE IN (1,2,6,11,12,16,38,39) THEN T.QUANTITY ELSE NULL END,\n    CASE WHEN T.TRANZTYPE IN (1,2,6,11,12,16,38,39,56) THEN CAST(CAST(T.SUMMWD AS NUMERIC(18,2)) AS VARCHAR(32)) ELSE NULL END,\n    CASE WHEN T.TRANZTYPE IN (36,40,43,86) THEN T.INFO ELSE NULL END,\n    CASE WHEN T.TRANZTYPE IN (36,40,43,86) THEN CAST(CAST(T.SUMM AS NUMERIC(18,2)) AS VARCHAR(32)) ELSE NULL END,\n    CASE WHEN T.TRANZTYPE IN (36,40,43,86) THEN T.PRICEWD ELSE NULL END\nFROM TRANZT T WHERE T.DOCUMENTID IN (" + string.Join(',', ids) + ") ORDER BY T.DOCUMENTID,T.ID", documents.Select((doc, index) => (ids[index], (object)doc.Id)).ToArray());
            await using (var reader = await operationCommand.ExecuteReaderAsync(ct))
                while (await reader.ReadAsync(ct))
                {
                    operations.Add(new(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture), Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture), reader.IsDBNull(2)?null:reader.GetInt32(2), Text(reader, 3), Text(reader, 4), Text(reader, 5), Text(reader, 6), Text(reader, 7), Text(reader, 8), Text(reader, 9)));
                    // Operations have no cursor of their own, so exceeding 10,000 fails the whole
                    // page instead of truncating it.
                    if (operations.Count > 10000) throw new AgentFault("item_limit");
                }
        }
        List<RawProduct> products = new();
        // Counts the verification, metadata and document queries, plus the operations query when
        // documents exist. Each catalog batch then adds one more.
        var queries = documents.Count > 0 ? 4 : 3;
        // Only operations of type 1 or 11 with a product code feed the product catalog lookup.
        var operationCodes = operations.Where(o => o.Type is 1 or 11 && o.ProductCode is not null).Select(o => o.ProductCode!).Distinct().ToArray();
        if (catalog && operationCodes.Length > 0)
        {
            Stage = "catalog_read";
            foreach (var batch in CatalogCodeBatches(operationCodes))
            {
                var parameters = batch.Select((_, index) => "@p" + index).ToArray();
                // Codes are bound as integers. FIRST 1001 shows whether a batch returned more than
                // 1,000 rows.
                using var productsCommand = Command(connection, tx, "SELECT FIRST 1001 S.CODE,S.NAME,S.MEASURE FROM SPRT S WHERE S.CODE IN (" + string.Join(',', parameters) + ") ORDER BY S.CODE,S.ID", batch.Select((code, index) => (parameters[index], (object)int.Parse(code, CultureInfo.InvariantCulture))).ToArray());
                var pageProducts = new List<RawProduct>();
                await using (var reader = await productsCommand.ExecuteReaderAsync(ct))
                {
                    while (await reader.ReadAsync(ct))
                        pageProducts.Add(new(Text(reader, 0), Text(reader, 1), reader.IsDBNull(2) ? null : reader.GetInt32(2)));
                    // A batch with more than 1,000 rows contributes no products at all, but it is
                    // still counted as a query.
                    if (pageProducts.Count <= 1000) products.AddRange(pageProducts);
                    queries++;
                }
            }
        }
        List<RawPaymentType> paymentTypes = new();
        var paymentCodes = operations.Where(o => o.PaymentCode is not null).Select(o => o.PaymentCode!).Distinct().ToArray();
        // The payment catalog is queried only for Read, only when VerifySchema reported support,
        // and only when operations carry payment codes.
        if (catalog && fieldsSupported && paymentCodes.Length > 0)
        {
            Stage = "payment_catalog_read";
            try
            {
            foreach (var batch in CatalogCodeBatches(paymentCodes))
            {
                var parameters = batch.Select((_, index) => "@pay" + index).ToArray();
                using var payments = Command(connection, tx, "SELECT FIRST 1001 P.CODE,P.NAME FROM PAYMENT P WHERE P.CODE IN (" + string.Join(',', parameters) + ") ORDER BY P.CODE,P.ID", batch.Select((code, index) => (parameters[index], (object)int.Parse(code, CultureInfo.InvariantCulture))).ToArray());
                var types = new List<RawPaymentType>();
                await using (var reader = await payments.ExecuteReaderAsync(ct))
                {
                    while (await reader.ReadAsync(ct)) types.Add(new(Text(reader, 0), Text(reader, 1)));
                    // As with products, an oversized batch is dropped whole rather than cut short.
                    if (types.Count <= 1000) paymentTypes.AddRange(types);
                    queries++;
                }
            }
            }
            catch (FbException)
            {
                // Any Firebird error in the payment lookup discards every payment type gathered so
                // far, and the page is returned without payment names instead of failing.
                paymentTypes.Clear();
            }
        }
        Stage = "snapshot_finish";
        await tx.RollbackAsync(ct);
        var docs = documents.ToArray();
        var ops = operations.ToArray();
        // When no documents matched, the cursor stays at afterId, so the next call repeats the
        // same position.
        var next = documents.Count == 0 ? afterId : documents[^1].Id;
        return (new RawPage(docs, ops, next, truncated, timer.ElapsedMilliseconds, queries), products.ToArray(), paymentTypes.ToArray());
    }

    /// <summary>
    /// Converts with the invariant culture and trims the result, removing padding from fixed-width
    /// text. Returns null for database nulls.
    /// </summary>
    private static string? Text(System.Data.Common.DbDataReader reader, int column) => reader.IsDBNull(column) ? null : Convert.ToString(reader.GetValue(column), CultureInfo.InvariantCulture)?.Trim();

    public async Task<ScanPage> Read(RegisterStatus register, long afterId, string timezone, CancellationToken ct)
    {
        // Refuses to read unless the mapping is approved or pilot mapping is allowed.
        if (!mappingApproved && !pilotAllowed) throw new AgentFault("mapping_not_verified");
        var (page, products, paymentTypes) = await ReadPage(register, afterId, true, ct);
        // The current UTC time and the caller's timezone are passed with the page, products and
        // payment types to the normalizer.
        return FrontolPilotMapping.Normalize(page, products, register, timezone, DateTimeOffset.UtcNow, paymentTypes);
    }
}
