/*
 * Converts Frontol amount and quantity text into wire values whose sign is normalised by cheque
 * type. Type 0 keeps non-negative values, type 1 negates non-positive ones, and any other type or
 * any sign mismatch faults.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Pulse.Frontol.Core;

namespace Pulse.Frontol.Firebird;

public static class FrontolAmounts
{
    public static string Document(string roundedAmount, int chequeType)
    {
        // Accepts at most 16 integer digits and two decimals; for example "-12.50" with cheque
        // type 1 becomes 12.5 and is passed on as "12.5".
        if (!Regex.IsMatch(roundedAmount, @"^-?[0-9]{1,16}(\.[0-9]{1,2})?$")) throw new AgentFault("unsupported_amount");
        var value = decimal.Parse(roundedAmount, CultureInfo.InvariantCulture);
        value = Direction(value, chequeType);
        return Wire.Money(value.ToString("0.##", CultureInfo.InvariantCulture));
    }

    public static string Quantity(string nativeText, int chequeType)
    {
        // Exponent forms also parse, so "1.5E2" gives 150; the 64-character cap bounds the regex
        // and parse work.
        if (nativeText.Length > 64 || !Regex.IsMatch(nativeText, @"^-?[0-9]+(\.[0-9]+)?([Ee][+-]?[0-9]{1,3})?$") || !decimal.TryParse(nativeText, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var value))
            throw new AgentFault("unsupported_quantity");
        value = Direction(value, chequeType);
        return Wire.Quantity(value.ToString("0.############################", CultureInfo.InvariantCulture));
    }

    private static decimal Direction(decimal value, int chequeType)
    {
        return chequeType switch
        {
            0 when value >= 0 => value,
            1 when value <= 0 => -value,
            _ => throw new AgentFault("document_direction_conflict")
        };
    }
}
