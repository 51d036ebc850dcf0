using System;
using System.Linq;

// The video keywords from the settings: which videos may be controlled, and which come first.
internal static class VideoFilter {
    // The default keyword only puts matching videos first; any other keywords must match.
    internal const string DefaultKeyword = "影月月";
    static readonly char[] Separators = { ' ', '\u3000', '\t', '\r', '\n', ',', '，', '、', ';', '；', '|' };

    // Spaces, commas, 、 and semicolons separate the words; a word given twice counts once.
    internal static string[] Words(string text) {
        return (text ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static bool IsDefault(string keywords) {
        return (keywords ?? "").Trim() == DefaultKeyword;
    }

    // True when the title or the uploader holds one of the words, in any letter case.
    internal static bool Matches(string[] words, string title, string artist) {
        return words.Any(word => (title ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0
            || (artist ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
