/*
 * Extension methods that read SQLite reader columns by name instead of by ordinal, and that write
 * dates as text. Fmt converts a date to UTC and writes it in the round-trip "O" pattern. The two
 * DateTimeOffset readers parse that text back with RoundtripKind under the invariant culture, so a
 * value written by Fmt reads back as the same instant.
 */
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Data;

/// <summary>Acceso seguro a las columnas de resultados de SQLite.</summary>
public static class DbExtensions
{
    /// <summary>
    /// Throws InvalidOperationException on NULL instead of returning a default, so a missing
    /// timestamp fails at read time; text that is not a date makes Parse throw FormatException.
    /// </summary>
    public static DateTimeOffset GetDateTimeOffset(this SqliteDataReader reader, string column)
    {
        var i = reader.GetOrdinal(column);
        if (reader.IsDBNull(i))
        {
            throw new InvalidOperationException($"La columna {column} no puede ser nula.");
        }

        return DateTimeOffset.Parse(
            reader.GetString(i),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
    }

    public static DateTimeOffset? GetNullableDateTimeOffset(this SqliteDataReader reader, string column)
    {
        var i = reader.GetOrdinal(column);
        return reader.IsDBNull(i)
            ? null
            : DateTimeOffset.Parse(
                reader.GetString(i),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind);
    }

    public static long GetInt64(this SqliteDataReader reader, string column)
        => reader.GetInt64(reader.GetOrdinal(column));

    public static string GetString(this SqliteDataReader reader, string column)
        => reader.GetString(reader.GetOrdinal(column));

    /// <summary>
    /// Any nonzero integer reads as true, e.g. 2 gives true and 0 gives false.
    /// </summary>
    public static bool GetBool(this SqliteDataReader reader, string column)
        => reader.GetInt64(reader.GetOrdinal(column)) != 0;

    public static string? GetNullableString(this SqliteDataReader reader, string column)
    {
        var i = reader.GetOrdinal(column);
        return reader.IsDBNull(i) ? null : reader.GetString(i);
    }

    /// <summary>Formatea fechas en formato estable y comparable entre equipos.</summary>
    public static string Fmt(this DateTimeOffset value)
        => value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The DateTime is converted to UTC first, so a local 10:00 at offset +02:00 is written as
    /// 08:00Z.
    /// </summary>
    public static string Fmt(this DateTime value)
        => new DateTimeOffset(value.ToUniversalTime()).Fmt();
}
