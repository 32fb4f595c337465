/*
 * Reads WhatsApp chat exports (.txt, or the .txt inside a .zip) into ChatEntry lines. Understands
 * "d/m/yy, H:mm - Name: text" and "[d/m/yy, H:mm:ss] Name: text"; other lines continue the previous
 * message. Omitted media becomes short placeholders such as [sticker] or [multimedia].
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace SyneVia.Core.Services.Valneno;

public static partial class WhatsAppChatParser
{
    /// <summary>
    /// Splits an exported chat into timestamped entries by matching each line against one pattern
    /// and folding unmatched lines into the entry before them. ParseFiles gathers text from plain
    /// files and from every .txt inside a zip, Parse walks the lines, ToDate reads the three date
    /// numbers in whichever order fits, and MediaPlaceholder shortens omitted-media notices. The
    /// pattern captures the date numbers, hour, minute, optional seconds, an optional a.m./p.m.
    /// mark, the sender up to the first colon, and the text.
    /// </summary>
    [GeneratedRegex(@"^\u200e?\[?(\d{1,4})[/.-](\d{1,2})[/.-](\d{1,4}),?\s+(\d{1,2}):(\d{2})(?::(\d{2}))?\s*([aApP]\.?\s?[mM]\.?)?\]?\s*(?:-\s)?([^:]+?):\s(.*)$")]
    private static partial Regex ChatLineRegex();

    public static List<ChatEntry> ParseFiles(IEnumerable<string> paths)
    {
        var entries = new List<ChatEntry>();
        foreach (var path in paths)
        {
            if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = ZipFile.OpenRead(path);
                // Every .txt entry in the archive is parsed and appended in archive order; other
                // entries are skipped.
                foreach (var item in zip.Entries.Where(e => e.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))
                {
                    using var reader = new StreamReader(item.Open());
                    entries.AddRange(Parse(reader.ReadToEnd()));
                }
            }
            else
            {
                entries.AddRange(Parse(File.ReadAllText(path)));
            }
        }
        return entries;
    }

    public static List<ChatEntry> Parse(string text)
    {
        var entries = new List<ChatEntry>();
        // Dropping carriage returns lets Windows and Unix line endings split the same way.
        foreach (var raw in text.Replace("\r", string.Empty).Split('\n'))
        {
            var m = ChatLineRegex().Match(raw);
            // A line that matches but carries an impossible date, such as 31/2/24, gets a null
            // date and is handled like a continuation line.
            if (m.Success && ToDate(m) is DateTime at)
            {
                // The sender is stripped of the directional marks U+200E, U+202A and U+202C, which
                // can surround names.
                entries.Add(new ChatEntry(at, m.Groups[8].Value.Trim().Trim('\u200e', '\u202a', '\u202c'), MediaPlaceholder(m.Groups[9].Value.Trim())));
            }
            else if (entries.Count > 0 && raw.Length > 0)
            {
                // Continuation lines join the last entry with a newline; empty lines and any lines
                // before the first matched line are dropped.
                entries[^1] = entries[^1] with { Text = entries[^1].Text + "\n" + raw };
            }
        }
        return entries;
    }

    /// <summary>Senders with their message counts, most active first.</summary>
    public static IEnumerable<(string Sender, int Count)> Senders(IEnumerable<ChatEntry> entries) =>
        entries.GroupBy(e => e.Sender).Select(g => (g.Key, g.Count())).OrderByDescending(s => s.Item2);

    /// <summary>Day first unless the first number is a year or cannot be a day's month partner.</summary>
    private static DateTime? ToDate(Match m)
    {
        int a = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), b = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
            c = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        int year, month, day;
        // 2024-03-25 has a above 31, so it is read year first; 3/25/24 has b above 12, so it is
        // month 3, day 25; 25/3/24 is read as day 25, month 3.
        if (a > 31) (year, month, day) = (a, b, c);
        else (year, month, day) = b > 12 ? (c, a, b) : (c, b, a);
        // Two-digit years are taken as 20xx, so 24 becomes 2024.
        if (year < 100) year += 2000;
        int hour = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
        var ampm = m.Groups[7].Value.ToLowerInvariant();
        // 1:05 p. m. becomes 13:05 and 12:30 a. m. becomes 00:30; without a mark the hour stays as
        // written.
        if (ampm.StartsWith('p') && hour < 12) hour += 12;
        if (ampm.StartsWith('a') && hour == 12) hour = 0;
        int second = m.Groups[6].Success ? int.Parse(m.Groups[6].Value, CultureInfo.InvariantCulture) : 0;
        // Out-of-range parts make the DateTime constructor throw, and the catch turns that into
        // null.
        try { return new DateTime(year, month, day, hour, int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture), second); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    private static string MediaPlaceholder(string text)
    {
        var lower = text.ToLowerInvariant();
        // Only notices containing "omitid" or "omitted" are replaced. Sticker is tested first, so
        // "imagen omitida" gives [foto], and a notice that names no known kind gives [multimedia].
        if (!lower.Contains("omitid") && !lower.Contains("omitted")) return text;
        return lower.Contains("sticker") ? "[sticker]" : lower.Contains("imagen") || lower.Contains("image") ? "[foto]"
            : lower.Contains("audio") ? "[nota de voz]" : lower.Contains("video") || lower.Contains("vídeo") ? "[video]" : "[multimedia]";
    }
}
