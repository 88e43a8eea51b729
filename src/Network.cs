using System.Text.RegularExpressions;

namespace BriviNor;

internal static class Network
{
    /// <summary>
    /// The MAC address that <paramref name="text"/> carries, alone or inside a longer text, as six
    /// pairs of hex digits separated by ':' or '-' or by nothing. Returns the twelve digits in upper
    /// case with no separator, so two MACs match when the strings are equal, or null when there is none.
    /// </summary>
    public static string? Mac(string? text)
    {
        var match = text is null ? null : Regex.Match(text, "(?<![0-9A-Fa-f])[0-9A-Fa-f]{2}([:-]?)(?:[0-9A-Fa-f]{2}\\1){4}[0-9A-Fa-f]{2}(?![0-9A-Fa-f])");
        return match is { Success: true } ? Regex.Replace(match.Value, "[:-]", "").ToUpperInvariant() : null;
    }
}
