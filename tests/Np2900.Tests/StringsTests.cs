/*
 * Checks, for each listed culture, that the translation file has every key in the English
 * Strings.restext. Each key must keep the same {n} placeholders and the same use of the " – "
 * separator. Read climbs from the test output folder to the first folder that contains Np2900.App,
 * then parses the key=value lines under its src folder.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Np2900.Tests;

public class StringsTests
{
    /// <summary>The cultures L10n.Init sets for the language menu's codes other than English.</summary>
    public static readonly TheoryData<string> Cultures = new() { "vi", "zh-Hans", "my", "hi", "ar-IQ", "th-TH", "lo-LA", "km-KH" };

    [Theory]
    [MemberData(nameof(Cultures))]
    public void Each_language_has_every_English_key_with_its_arguments_and_short_form(string culture)
    {
        var english = Read("Strings.restext");
        var other = Read($"Strings.{culture}.restext");
        foreach (var (key, text) in english)
        {
            Assert.True(other.TryGetValue(key, out var translated), $"{culture}: no {key}");
            // Counts must match too: "{1} of {0}" and "{0}, {0}, {1}" differ.
            Assert.Equal(Arguments(text), Arguments(translated));
            Assert.True(text.Contains(" – ") == translated.Contains(" – "), $"{culture}: {key} keeps the \" – \" split as in English");
        }
    }

    /// <summary>
    /// Sorting makes a reordered translation pass; for example, "{1} of {0}" gives ["{0}", "{1}"].
    /// </summary>
    private static string[] Arguments(string text) =>
        Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order().ToArray();

    private static Dictionary<string, string> Read(string file)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "Np2900.App"))) dir = dir.Parent!;
        // Blank lines and lines starting with ';' or '#' are skipped. Each split is at the first
        // '=', so a value may contain '='. A repeated key makes ToDictionary throw.
        return File.ReadAllLines(Path.Combine(dir.FullName, "Np2900.App", "src", file))
            .Where(l => l.Length > 0 && l[0] is not (';' or '#'))
            .Select(l => l.Split('=', 2))
            .ToDictionary(p => p[0], p => p[1]);
    }
}
