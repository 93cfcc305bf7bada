using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace VoidCrewShipCustomizer
{
    // Helpers for the simplified rich text that chapter bodies are written in (<b>…</b> and
    // similar tags). Bodies are stored verbatim; only places that want plain text strip the
    // tags first.
    internal static class RichText
    {
        private static readonly Regex Tag = new Regex(@"<[^>]*>");
        /// <summary>
        /// \s* also takes extra newlines, so several blank lines count as one gap.
        /// </summary>
        private static readonly Regex BlankLine = new Regex(@"\n\s*\n");

        // LastSection picks the note out of a body by finding what follows the last heading
        // line — a whole-line <b>…</b> row, optionally wrapped in opening tags before it and
        // closing tags after it (a line with emphasis in it that reads bold-then-normal is not
        // mistaken for one). If no heading line is found, the last run of lines after a blank
        // gap is taken instead, where a short bolded first line is still skipped as a name.
        private static readonly Regex BoldLine =
            new Regex(@"^(<(?!/)[^>]+>)*<b>((?!</b>).)*</b>(</[^>]+>)*$",
                RegexOptions.IgnoreCase);

        public static string Plain(string text)
        {
            return string.IsNullOrEmpty(text) ? "" : Tag.Replace(text, "").Trim();
        }

        private static bool IsHeading(string line)
        {
            string trimmed = line.Trim();
            int len = Plain(trimmed).Length;
            // Plain length between 1 and 40, so empty bold rows and long bold sentences are not
            // headings.
            return len > 0 && len <= 40 && BoldLine.IsMatch(trimmed);
        }

        public static string LastSection(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            // Removing \r keeps the $ anchor of BoldLine working on CRLF bodies, since a trailing
            // \r would stop </b> from ending the line.
            string norm = body.Replace("\r", "").Trim();

            // The note follows the bolded heading line.
            var lines = norm.Split('\n');
            // Scanning backwards finds the last heading. If that heading is the final line,
            // nothing follows it and the result is null.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                if (IsHeading(lines[i]))
                    return JoinLines(lines.Skip(i + 1));
            }

            // Fallback for bodies without one: after the last blank-line gap — minus a leading
            // short line that is the name (so a one-paragraph body yields null).
            var paras = BlankLine.Split(norm);
            if (paras.Length < 2) return null;
            var section = paras[paras.Length - 1].Split('\n').ToList();
            string first = Plain(section[0]);
            // The first line is dropped only when more lines follow and its plain text is at most
            // 24 characters without a closing period. Boldness is not checked, so a short plain
            // line such as "Notes" is dropped too.
            if (section.Count > 1 && first.Length <= 24 && !first.EndsWith(".")) section.RemoveAt(0);
            return JoinLines(section);
        }

        private static string JoinLines(System.Collections.Generic.IEnumerable<string> lines)
        {
            // Lines whose text is only tags are dropped, so "<b></b>" adds nothing.
            string[] keep = lines.Select(l => l.Trim()).Where(l => Plain(l).Length > 0).ToArray();
            return keep.Length == 0 ? null : string.Join("\n", keep);
        }
    }
}
