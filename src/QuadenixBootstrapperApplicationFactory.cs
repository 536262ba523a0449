/*
 * Builds the bootstrapper application for the WiX engine and provides two sets of helpers. The
 * path helpers pick an ASCII-only path for the bundle executable: the original path, its
 * short-name alias, or a staging copy under an ASCII temp root. ChooseSource runs first, and
 * NeedsCopy and ShouldRebindLocalSource then classify its result. A markdown parser turns a
 * data-collection document into titled items, "how" bullets and a label tree. All helpers are
 * static and hold no shared state. File-existence and short-path lookups come in as delegates, so
 * the logic can run without touching the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WixToolset.Mba.Core;

namespace Quadenix.Bootstrapper
{
    public sealed class QuadenixBootstrapperApplicationFactory : BaseBootstrapperApplicationFactory
    {
        /// <summary>
        /// Each call wraps the engine and command it is given in a new
        /// QuadenixBootstrapperApplication.
        /// </summary>
        protected override IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand bootstrapperCommand)
        {
            return new QuadenixBootstrapperApplication(engine, bootstrapperCommand);
        }
    }

    public static class BundleSourcePath
    {
        public const string SafeFileName = "Quadenix-Bundle-Setup.exe";
        public const string StagingFolderName = "QuadenixBurnSource";
        public const string AttachedContainerId = "WixAttachedContainer";

        /// <summary>
        /// Any UTF-16 code unit above 127 counts, so "C:\Café\setup.exe" returns true. A null or
        /// empty path returns false and is treated as ASCII.
        /// </summary>
        public static bool ContainsNonAscii(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            foreach (char ch in path)
            {
                if (ch > 127)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Falls back to C:\Windows when WINDIR is unset or blank. Order matters, because
        /// FirstAsciiRoot takes the first ASCII entry.
        /// </summary>
        public static IReadOnlyList<string> DefaultAsciiFallbackRoots()
        {
            var windir = Environment.GetEnvironmentVariable("WINDIR");
            if (string.IsNullOrWhiteSpace(windir))
            {
                windir = @"C:\Windows";
            }

            return new[]
            {
                Path.Combine(windir, "Temp"),
                @"C:\Temp",
            };
        }

        /// <summary>
        /// Tries, in order: the temp directory itself, its short-name form, each fallback root, and
        /// then a fixed Windows temp path. It never returns null. Trailing separators are trimmed
        /// so callers can append segments uniformly.
        /// </summary>
        public static string FirstAsciiRoot(
            string userTempDirectory,
            IReadOnlyList<string>? asciiFallbacks = null,
            Func<string, string?>? getShortPath = null)
        {
            if (!string.IsNullOrWhiteSpace(userTempDirectory) && !ContainsNonAscii(userTempDirectory))
            {
                return userTempDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            // Runs only when a short-path delegate is supplied. The delegate may return null or a
            // still non-ASCII path, and both are rejected.
            if (getShortPath != null && !string.IsNullOrWhiteSpace(userTempDirectory))
            {
                var shortTemp = getShortPath(userTempDirectory);
                if (!string.IsNullOrWhiteSpace(shortTemp) && !ContainsNonAscii(shortTemp!))
                {
                    return shortTemp!.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
            }

            // A caller-supplied list replaces the defaults rather than extending them. An empty
            // list falls straight through to the fixed path.
            foreach (var candidate in asciiFallbacks ?? DefaultAsciiFallbackRoots())
            {
                if (!string.IsNullOrWhiteSpace(candidate) && !ContainsNonAscii(candidate))
                {
                    return candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
            }

            // Last resort. Its existence is not checked.
            return @"C:\Windows\Temp";
        }

        /// <summary>
        /// Example: temp "C:\Temp\" gives "C:\Temp\QuadenixBurnSource\Quadenix-Bundle-Setup.exe".
        /// </summary>
        public static string SafeCopyPath(string tempDirectory, Func<string, string?>? getShortPath = null)
        {
            // Passes no fallback list, so the defaults apply. Example: temp "D:\Données\Temp" with
            // no short-path delegate and WINDIR "C:\Windows" gives
            // "C:\Windows\Temp\QuadenixBurnSource\Quadenix-Bundle-Setup.exe".
            var safeRoot = FirstAsciiRoot(tempDirectory, getShortPath: getShortPath);
            return Path.Combine(safeRoot, StagingFolderName, SafeFileName);
        }

        /// <summary>
        /// True only when ChooseSource picked a different path containing the staging folder name.
        /// A short-name alias returns false because that file already exists. The folder name may
        /// appear anywhere in the path, in any case.
        /// </summary>
        public static bool NeedsCopy(string originalSource, string? chosenSource)
        {
            if (string.IsNullOrWhiteSpace(originalSource) || string.IsNullOrWhiteSpace(chosenSource))
            {
                return false;
            }

            if (string.Equals(originalSource, chosenSource, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return chosenSource!.IndexOf(StagingFolderName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True for any chosen path that differs from the original, including short-name aliases
        /// and staging copies. The case-insensitive compare means a path that differs only in
        /// letter case is not rebound.
        /// </summary>
        public static bool ShouldRebindLocalSource(string originalSource, string? chosenSource)
        {
            if (string.IsNullOrWhiteSpace(originalSource) || string.IsNullOrWhiteSpace(chosenSource))
            {
                return false;
            }

            return !string.Equals(originalSource, chosenSource, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when there is no usable original: a blank path, no existence check
        /// supplied, or a missing file. Otherwise it returns an ASCII path in the preference order
        /// below.
        /// </summary>
        public static string? ChooseSource(
            string originalSource,
            string tempDirectory,
            Func<string, bool> fileExists,
            Func<string, string?>? getShortPath = null)
        {
            if (string.IsNullOrWhiteSpace(originalSource) || fileExists == null)
            {
                return null;
            }

            if (!fileExists(originalSource))
            {
                return null;
            }

            // An ASCII original is used as-is, with no copy and no rebind.
            if (!ContainsNonAscii(originalSource))
            {
                return originalSource;
            }

            if (getShortPath != null)
            {
                var shortPath = getShortPath(originalSource);
                // The alias must be ASCII and must itself resolve to an existing file before it is
                // preferred over copying.
                if (!string.IsNullOrWhiteSpace(shortPath) && !ContainsNonAscii(shortPath!) && fileExists(shortPath!))
                {
                    return shortPath;
                }
            }

            // This path usually does not exist yet. NeedsCopy returns true for it, which tells the
            // caller to copy the bundle there before using it.
            return SafeCopyPath(tempDirectory, getShortPath);
        }
    }

    /// <summary>
    /// Immutable holder for one parse result. RawMarkdown keeps the input text unchanged alongside
    /// the parsed parts.
    /// </summary>
    public sealed class DataCollectionSummary
    {
        public DataCollectionSummary(
            IReadOnlyList<PlainLanguageItem> plainItems,
            IReadOnlyList<string> howWeCollect,
            DataCollectionTreeNode root,
            string rawMarkdown)
        {
            PlainItems = plainItems;
            HowWeCollect = howWeCollect;
            Root = root;
            RawMarkdown = rawMarkdown;
        }

        public IReadOnlyList<PlainLanguageItem> PlainItems { get; }
        public IReadOnlyList<string> HowWeCollect { get; }
        public DataCollectionTreeNode Root { get; }
        public string RawMarkdown { get; }
    }

    public sealed class PlainLanguageItem
    {
        public PlainLanguageItem(string title, IReadOnlyList<string> descriptionLines)
        {
            Title = title;
            DescriptionLines = descriptionLines;
        }

        public string Title { get; }
        public IReadOnlyList<string> DescriptionLines { get; }
        /// <summary>
        /// Blank lines are dropped and the rest are joined with single spaces. For example,
        /// ["Device model", "", "OS build"] gives "Device model OS build".
        /// </summary>
        public string Description =>
            string.Join(" ", DescriptionLines.Where(line => !string.IsNullOrWhiteSpace(line)));
    }

    public sealed class DataCollectionTreeNode
    {
        public DataCollectionTreeNode(string label)
        {
            Label = label;
            // Starts empty. ParseTreeBlock adds children to this list after the node is
            // constructed.
            Children = new List<DataCollectionTreeNode>();
        }

        public string Label { get; }
        public List<DataCollectionTreeNode> Children { get; }
    }

    public static class DataCollectionSummaryParser
    {
        public static DataCollectionSummary Parse(string markdown)
        {
            // The plain section runs from its heading up to the tree heading, and both the item
            // parser and the bullet parser scan this same text. A missing heading yields empty
            // lists and a default root rather than an error.
            var plainSection = ExtractSection(markdown, "## Plain-Language Summary", "## Technical Tree View");
            var plainItems = ParsePlainLanguageItems(plainSection);
            var howWeCollect = ParseHowWeCollect(plainSection);
            var treeBlock = ExtractCodeFenceBlock(markdown, "## Technical Tree View");
            var root = ParseTreeBlock(treeBlock);
            return new DataCollectionSummary(plainItems, howWeCollect, root, markdown);
        }

        /// <summary>
        /// Headings are matched case-insensitively anywhere in the text, not only at the start of a
        /// line. The start heading is included in the result. The end heading is searched for only
        /// after the start heading; if absent, the section runs to the end of the text.
        /// </summary>
        private static string ExtractSection(string markdown, string startHeading, string endHeading)
        {
            var startIndex = markdown.IndexOf(startHeading, StringComparison.OrdinalIgnoreCase);
            if (startIndex < 0)
            {
                return string.Empty;
            }

            var endIndex = markdown.IndexOf(endHeading, startIndex + startHeading.Length, StringComparison.OrdinalIgnoreCase);
            if (endIndex < 0)
            {
                endIndex = markdown.Length;
            }

            return markdown.Substring(startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// Scans only the part of the section below "### What we collect" and stops at the next
        /// "### " heading. A line such as "1) **Device info**" opens an item. Each following
        /// non-blank line becomes one of its description lines, so "Model and OS." gives Title
        /// "Device info" and Description "Model and OS.". Lines before the first numbered title are
        /// ignored.
        /// </summary>
        private static IReadOnlyList<PlainLanguageItem> ParsePlainLanguageItems(string section)
        {
            var items = new List<PlainLanguageItem>();
            var lines = SplitLines(section);
            var inCollectSection = false;
            PlainLanguageItem? current = null;
            var descriptionLines = new List<string>();

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith("### What we collect", StringComparison.OrdinalIgnoreCase))
                {
                    inCollectSection = true;
                    continue;
                }

                if (inCollectSection && line.StartsWith("### ", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                var match = Regex.Match(line, @"^\d+\)\s+\*\*(.+)\*\*");
                if (inCollectSection && match.Success)
                {
                    // current holds only the title. Its collected description lines are attached
                    // when the next title or the end of the section is reached.
                    if (current != null)
                    {
                        items.Add(new PlainLanguageItem(current.Title, descriptionLines.ToArray()));
                    }

                    current = new PlainLanguageItem(match.Groups[1].Value.Trim(), Array.Empty<string>());
                    descriptionLines = new List<string>();
                    continue;
                }

                if (inCollectSection && current != null && !string.IsNullOrWhiteSpace(line))
                {
                    descriptionLines.Add(line);
                }
            }

            // Flushes the final item, which no following title would otherwise close.
            if (inCollectSection && current != null)
            {
                items.Add(new PlainLanguageItem(current.Title, descriptionLines.ToArray()));
            }

            return items;
        }

        /// <summary>
        /// Only lines starting with "- " count, after trimming, so indented sub-bullets are
        /// included but "* " bullets are not. Collection stops at the next "### " heading.
        /// </summary>
        private static IReadOnlyList<string> ParseHowWeCollect(string section)
        {
            var lines = SplitLines(section);
            var inHowSection = false;
            var bullets = new List<string>();

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith("### How we collect it", StringComparison.OrdinalIgnoreCase))
                {
                    inHowSection = true;
                    continue;
                }

                if (inHowSection && line.StartsWith("### ", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                if (inHowSection && line.StartsWith("- "))
                {
                    bullets.Add(line.Substring(2).Trim());
                }
            }

            return bullets;
        }

        /// <summary>
        /// The fence is searched for only from the heading onward, so code blocks earlier in the
        /// document are ignored. An unclosed fence yields an empty string, and the tree then falls
        /// back to its default root.
        /// </summary>
        private static string ExtractCodeFenceBlock(string markdown, string heading)
        {
            var headingIndex = markdown.IndexOf(heading, StringComparison.OrdinalIgnoreCase);
            if (headingIndex < 0)
            {
                return string.Empty;
            }

            var fenceStart = markdown.IndexOf("```", headingIndex, StringComparison.OrdinalIgnoreCase);
            if (fenceStart < 0)
            {
                return string.Empty;
            }

            fenceStart += 3;
            var fenceEnd = markdown.IndexOf("```", fenceStart, StringComparison.OrdinalIgnoreCase);
            if (fenceEnd < 0)
            {
                return string.Empty;
            }

            return markdown.Substring(fenceStart, fenceEnd - fenceStart);
        }

        /// <summary>
        /// stack is the chain of open ancestors, where entry i is the most recent node at depth i.
        /// Each new line pops the chain back to its own depth and attaches to whatever node is then
        /// last.
        /// </summary>
        private static DataCollectionTreeNode ParseTreeBlock(string treeBlock)
        {
            var allLines = SplitLines(treeBlock).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            DataCollectionTreeNode? root = null;
            var stack = new List<DataCollectionTreeNode>();

            foreach (var rawLine in allLines)
            {
                var line = rawLine.TrimEnd();
                var depth = GetTreeDepth(line, out var cleanedLine);
                if (string.IsNullOrWhiteSpace(cleanedLine) || IsDecorationOnlyLabel(cleanedLine))
                {
                    continue;
                }

                var node = new DataCollectionTreeNode(cleanedLine);
                // The first depth-0 line becomes the root, and any later depth-0 lines become its
                // children. The stack restarts at that node, so deeper lines that follow nest
                // under it.
                if (depth == 0)
                {
                    if (root == null)
                    {
                        root = node;
                    }
                    else
                    {
                        root.Children.Add(node);
                    }

                    stack = new List<DataCollectionTreeNode> { node };
                    continue;
                }

                // Example: with a stack [A, B, C], a depth-1 line pops back to [A], attaches under
                // A, and leaves [A, node].
                while (stack.Count > depth)
                {
                    stack.RemoveAt(stack.Count - 1);
                }

                // With an empty stack the node falls back to the root, and a line deeper than the
                // stack hangs under the last open node.
                var parent = stack.Count > 0 ? stack[stack.Count - 1] : root;
                if (parent != null)
                {
                    parent.Children.Add(node);
                }

                stack.Add(node);
            }

            // A block with no usable labels still yields a single labelled root node, so callers
            // never receive null.
            return root ?? new DataCollectionTreeNode("Data Collection");
        }

        /// <summary>
        /// Depth first comes from leading groups of three spaces. When a tree glyph follows, the
        /// depth is recounted from the line start using three-character "│  " or "   " segments.
        /// Example: "│  └── (opt) Flag" gives depth 1 and the label "(opt) Flag".
        /// </summary>
        private static int GetTreeDepth(string line, out string label)
        {
            var depth = 0;
            var index = 0;

            while (index + 2 < line.Length && line[index] == ' ' && line[index + 1] == ' ' && line[index + 2] == ' ')
            {
                depth++;
                index += 3;
            }

            if (index < line.Length && IsTreeGlyph(line[index]))
            {
                depth = 0;
                index = 0;

                while (index < line.Length)
                {
                    if (index + 2 < line.Length)
                    {
                        var segment = line.Substring(index, 3);
                        if (segment == "│  " || segment == "   ")
                        {
                            depth++;
                            index += 3;
                            continue;
                        }
                    }

                    // On a branch glyph, skips the connector characters up to the first letter,
                    // digit or "(", so labels beginning with a parenthesis keep it.
                    if (line[index] == '├' || line[index] == '└' || line[index] == 'Ô')
                    {
                        while (index < line.Length && !char.IsLetterOrDigit(line[index]) && line[index] != '(')
                        {
                            index++;
                        }
                        break;
                    }

                    break;
                }
            }

            label = SanitizeTreeLabel(line.Substring(index));
            return depth;
        }

        private static bool IsTreeGlyph(char ch)
        {
            switch (ch)
            {
                case '─':
                case '│':
                case '┌':
                case '┐':
                case '└':
                case '┘':
                case '├':
                case '┤':
                case '┬':
                case '┴':
                case 'Ô':
                    return true;
                default:
                    return false;
            }
        }

        private static string SanitizeTreeLabel(string value)
        {
            // Strips leading spaces, hyphens and connector glyphs left over from depth parsing,
            // then trims the result at both ends.
            var cleaned = (value ?? string.Empty).TrimStart(' ', '-', '─', '├', '└', '│');
            while (cleaned.Length > 0 && cleaned[0] == 'Ô')
            {
                var index = 0;
                while (index < cleaned.Length && !char.IsLetterOrDigit(cleaned[index]) && cleaned[index] != '(')
                {
                    index++;
                }

                if (index == 0)
                {
                    break;
                }

                cleaned = cleaned.Substring(index).TrimStart();
            }

            return cleaned.Trim();
        }

        /// <summary>
        /// True when the label has no letter, digit or listed punctuation character; for example,
        /// "==" is skipped while "-" or "(1)" are kept as labels.
        /// </summary>
        private static bool IsDecorationOnlyLabel(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return true;
            }

            foreach (var ch in label)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    return false;
                }

                if (ch == '%' || ch == '(' || ch == ')' || ch == '+' || ch == ',' || ch == '-' ||
                    ch == '.' || ch == '/' || ch == ':' || ch == '_')
                {
                    return false;
                }
            }

            return true;
        }

        private static IEnumerable<string> SplitLines(string text)
        {
            // "\r\n" is listed first so that Windows line endings do not leave a trailing "\r" on
            // each line. Empty entries are kept, and a lone "\r" does not split a line.
            return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }
    }
}
