namespace SyneVia.Client.Services;

/// <summary>El saludo de la página de inicio según la hora.</summary>
public static class Greetings
{
    /// <summary>For example 9:00 with "Ana" gives "Buenos días, Ana"; without a name, just the greeting.</summary>
    public static string For(string? firstName, DateTime now)
    {
        var greeting = now.Hour switch
        {
            >= 6 and < 12 => "Buenos días",
            >= 12 and < 20 => "Buenas tardes",
            _ => "Buenas noches",
        };
        return string.IsNullOrWhiteSpace(firstName) ? greeting : $"{greeting}, {firstName}";
    }
}
