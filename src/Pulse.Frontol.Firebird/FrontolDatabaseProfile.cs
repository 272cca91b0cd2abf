/*
 * Checks that a Firebird database matches the Frontol schema this code reads: the engine version
 * string must be 2.1.7, and a fixed set of table.column fields must each have an exact type,
 * subtype and scale. Fields are compared as DatabaseField records, so equality covers all four
 * properties. The payment catalog is probed separately and returns a boolean instead of faulting,
 * so a database without it is still accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Pulse.Frontol.Core;

namespace Pulse.Frontol.Firebird;

public record DatabaseField(string Name, int Type, int Subtype, int Scale);

public static class FrontolDatabaseProfile
{
    /// <summary>
    /// Every entry must be present with an identical type, subtype and scale; columns not listed
    /// here are ignored.
    /// </summary>
    private static readonly DatabaseField[] Required =
    {
        new("DOCUMENT.ID", 16, 1, 0), new("DOCUMENT.UUID", 37, 0, 0), new("DOCUMENT.RMKID", 8, 0, 0),
        new("DOCUMENT.STATE", 8, 0, 0), new("DOCUMENT.CHEQUETYPE", 8, 0, 0), new("DOCUMENT.EDUCATION", 8, 0, 0),
        new("DOCUMENT.ISFISCAL", 8, 0, 0), new("DOCUMENT.CLOSEDATE", 12, 0, 0), new("DOCUMENT.CLOSETIME", 13, 0, 0),
        new("DOCUMENT.SUMMWD", 27, 0, 0), new("DOCUMENT.CHEQUENUMBER", 8, 0, 0),
        new("RMK.ID", 8, 0, 0), new("RMK.NAME", 37, 0, 0),
        new("TRANZT.ID", 16, 1, 0), new("TRANZT.DOCUMENTID", 16, 1, 0), new("TRANZT.TRANZTYPE", 8, 0, 0),
        new("TRANZT.WARECODE", 8, 0, 0), new("TRANZT.POSID", 8, 0, 0), new("TRANZT.QUANTITY", 27, 0, 0),
        new("TRANZT.SUMMWD", 27, 0, 0), new("TRANZT.SUMM", 27, 0, 0), new("TRANZT.INFO", 8, 0, 0),
        new("TRANZT.PRICEWD", 27, 0, 0), new("SPRT.ID", 8, 0, 0), new("SPRT.CODE", 8, 0, 0),
        new("SPRT.NAME", 37, 0, 0), new("SPRT.MEASURE", 8, 0, 0)
    };

    public static bool SupportsPaymentCatalog(IEnumerable<DatabaseField> fields)
    {
        // Keys are case-sensitive, so a field name that differs only in case does not match.
        var observed = fields.ToDictionary(static field => field.Name, StringComparer.Ordinal);
        return new[]
        {
            new DatabaseField("PAYMENT.ID", 8, 0, 0),
            new DatabaseField("PAYMENT.CODE", 8, 0, 0),
            new DatabaseField("PAYMENT.NAME", 37, 0, 0)
        }.All(field => observed.TryGetValue(field.Name, out var value) && value == field);
    }

    public static void ValidateEngine(string engine)
    {
        // A null engine becomes empty and fails. The trimmed text must be exactly 2.1.7,
        // optionally followed by one more numeric part, so "2.1.7.18553" passes and "2.1.70" does
        // not.
        if (!Regex.IsMatch(engine?.Trim() ?? "", @"\A2\.1\.7(?:\.[0-9]+)?\z", RegexOptions.CultureInvariant)) throw new AgentFault("unsupported_schema");
    }

    public static void ValidateFields(IEnumerable<DatabaseField> fields)
    {
        if (fields == null) throw new AgentFault("unsupported_schema");
        var observed = new Dictionary<string, DatabaseField>(StringComparer.Ordinal);
        foreach (var field in fields)
            if (field is null || string.IsNullOrWhiteSpace(field.Name) || !observed.TryAdd(field.Name, field))
                throw new AgentFault("unsupported_schema");
        foreach (var required in Required)
            if (!observed.TryGetValue(required.Name, out var actual) || actual != required)
                throw new AgentFault("unsupported_schema");
    }
}
