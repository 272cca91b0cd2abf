/*
 * Provides shared JSON settings and canonical text formats for timestamps, money and quantities.
 * It also provides SHA-256 hex hashing, random hex nonces, and the exception types that carry
 * fault codes. Timestamps are always written as UTC with six fraction digits, and incoming ones
 * must match a strict pattern. Amounts stay strings in the Item and Payment records, normalized by
 * Money and Quantity.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Pulse.Frontol.Core;

public static class Wire
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new UtcConverter() }
    };
    private sealed class UtcConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            var value = reader.GetString() ?? "";
            // Requires full seconds, at most six fraction digits and either Z or a ±hh:mm offset.
            // A missing or null string fails as an empty one.
            if (!Regex.IsMatch(value, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d{1,6})?(Z|[+-]\d{2}:\d{2})$")) throw new AgentFault("invalid_time");
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture).ToUniversalTime();
        }
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) => writer.WriteStringValue(Timestamp(value));
    }
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Json);
    /// <summary>
    /// JSON null deserializes to null and is reported as invalid_response.
    /// </summary>
    public static T Parse<T>(string value) => JsonSerializer.Deserialize<T>(value, Json) ?? throw new AgentFault("invalid_response");
    public static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    public static string Nonce() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// The fixed width makes these strings sort chronologically, which Outbox relies on in its SQL
    /// comparisons.
    /// </summary>
    public static string Timestamp(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Accepts unsigned values with up to 16 integer digits and at most 2 decimals. For example,
    /// "5.5" becomes "5.50".
    /// </summary>
    public static string Money(string value) => Regex.IsMatch(value, @"^[0-9]{1,16}(\.[0-9]{1,2})?$") ? decimal.Parse(value, CultureInfo.InvariantCulture).ToString("F2", CultureInfo.InvariantCulture) : throw new AgentFault("invalid_amount");
    /// <summary>
    /// Trailing zeros are dropped. For example, "2.500" becomes "2.5" and "3.0" becomes "3".
    /// </summary>
    public static string Quantity(string value) => Regex.IsMatch(value, @"^[0-9]{1,18}(\.[0-9]{1,6})?$") ? decimal.Parse(value, CultureInfo.InvariantCulture).ToString("0.######", CultureInfo.InvariantCulture) : throw new AgentFault("invalid_quantity");
}
public sealed class AgentFault(string code) : Exception(code) { public string Code { get; } = code; }
public sealed class ApiFault(string code, int status, TimeSpan? retryAfter = null) : Exception(code) { public string Code { get; } = code; public int Status { get; } = status; public TimeSpan? RetryAfter { get; } = retryAfter; }
public record Item(string LineId, string ProductExternalId, string Name, string Quantity, string Unit, string Amount);
public record Payment(string LineId, string TypeExternalId, string Name, string Amount);
