using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace VoidCrewShipCustomizer {
    // Helpers for the game's rich text: strips tags and finds the last section of a text body.
    internal static class RichText {
        private static readonly Regex Tag = new Regex("<[^>]*>");
        private static readonly Regex BlankLine = new Regex(@"\n\s*\n");

        // The whole line is one bold run, with only opening tags before it and closing tags after it.
        private static readonly Regex BoldLine = new Regex(
            @"^(<(?!/)[^>]+>)*<b>((?!</b>).)*</b>(</[^>]+>)*$",
            RegexOptions.IgnoreCase);

        public static string Plain(string text) {
            return string.IsNullOrEmpty(text) ? "" : Tag.Replace(text, "").Trim();
        }

        // Returns the lines after the last bold heading, or else the last blank-line separated block (without a
        // short opening line that is not a sentence); null when there is no such section.
        public static string LastSection(string body) {
            if (string.IsNullOrEmpty(body))
                return null;

            // Removing CR lets CRLF text split on \n and lets the blank-line pattern match.
            string clean = body.Replace("\r", "").Trim();
            var lines = clean.Split(new[] { '\n' });

            // A bold heading line marks where the last section begins.
            for (int i = lines.Length - 1; i >= 0; i--) {
                if (IsHeading(lines[i]))
                    return JoinLines(lines.Skip(i + 1));
            }

            var sections = BlankLine.Split(clean);
            // A body with no blank line is a single block, so there is no separate last section.
            if (sections.Length < 2)
                return null;

            // Drop only a short opening line that does not end like a sentence.
            var last = sections[sections.Length - 1].Split(new[] { '\n' }).ToList();
            string first = Plain(last[0]);
            // Example: "Effects:" (8 characters, no period) is dropped, and "Deals damage." is
            // kept. A one-line block is never emptied.
            if (last.Count > 1 && first.Length <= 24 && !first.EndsWith("."))
                last.RemoveAt(0);

            return JoinLines(last);
        }

        private static bool IsHeading(string line) {
            string content = line.Trim();
            int length = Plain(content).Length;
            // The 40-character limit stops a long bold sentence from counting as a heading, and a
            // line of bare tags never counts.
            return length > 0 && length <= 40 && BoldLine.IsMatch(content);
        }

        private static string JoinLines(System.Collections.Generic.IEnumerable<string> lines) {
            string[] kept = lines.Select(l => l.Trim()).Where(l => Plain(l).Length > 0).ToArray();
            return kept.Length > 0 ? string.Join("\n", kept) : null;
        }
    }
}
