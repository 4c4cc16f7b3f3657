using System.Linq;
using System.Text;

namespace CwDecoder.Core;

/// <summary>International Morse table, shared by the decoder and the sender.</summary>
public static class Morse
{
    private static readonly (string Text, string Code)[] Table =
    {
        ("A", ".-"), ("B", "-..."), ("C", "-.-."), ("D", "-.."), ("E", "."), ("F", "..-."), ("G", "--."),
        ("H", "...."), ("I", ".."), ("J", ".---"), ("K", "-.-"), ("L", ".-.."), ("M", "--"), ("N", "-."),
        ("O", "---"), ("P", ".--."), ("Q", "--.-"), ("R", ".-."), ("S", "..."), ("T", "-"), ("U", "..-"),
        ("V", "...-"), ("W", ".--"), ("X", "-..-"), ("Y", "-.--"), ("Z", "--.."),
        ("0", "-----"), ("1", ".----"), ("2", "..---"), ("3", "...--"), ("4", "....-"),
        ("5", "....."), ("6", "-...."), ("7", "--..."), ("8", "---.."), ("9", "----."),
        (".", ".-.-.-"), (",", "--..--"), ("?", "..--.."), ("'", ".----."), ("!", "-.-.--"), ("/", "-..-."),
        ("(", "-.--."), (")", "-.--.-"), ("&", ".-..."), (":", "---..."), (";", "-.-.-."), ("=", "-...-"),
        ("+", ".-.-."), ("-", "-....-"), ("\"", ".-..-."), ("@", ".--.-."),
        // Prosigns without a character of their own.
        ("<SK>", "...-.-"), ("<SOS>", "...---..."), ("<HH>", "........"),
    };

    private static readonly Dictionary<string, string> ByCode = Table.ToDictionary(t => t.Code, t => t.Text);

    /// <summary>The text of one element group, or null when the group is not in the table.</summary>
    public static string? Decode(string code) => ByCode.TryGetValue(code, out var t) ? t : null;

    /// <summary>The elements of one character for the sender, or null when it is not in the table.</summary>
    public static string? Code(char c) => ByText.TryGetValue(char.ToUpperInvariant(c).ToString(), out var k) ? k : null;
    private static readonly Dictionary<string, string> ByText = Table.ToDictionary(t => t.Text, t => t.Code);

    /// <summary>
    /// Turns a raw element string into text: each space-separated group of '.' and '-' becomes its
    /// character; a group not in the table is left as received.
    /// </summary>
    public static string Normalize(string raw)
    {
        var sb = new StringBuilder();
        foreach (var g in (raw ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            sb.Append(Decode(g) ?? g);
        return sb.ToString();
    }
}
