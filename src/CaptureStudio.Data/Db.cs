using System.Data.Common;
using System.Globalization;

namespace CaptureStudio.Data;

/// <summary>
/// Column conversions shared by the repositories, so every table stores dates and optional text
/// the same way.
/// </summary>
internal static class Db
{
    /// <summary>
    /// Always UTC in the fixed-width round-trip form, so that ORDER BY on the text column is
    /// time order.
    /// </summary>
    public static string ToText(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    public static DateTimeOffset FromText(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>The column's text, or null where it holds SQL NULL.</summary>
    public static string? NullableString(DbDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
