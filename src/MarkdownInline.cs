/*
 * Splits text into spans at pairs of "**", marking the text between each pair as bold. ToPlainText
 * joins the span texts with the markers removed. Parse scans left to right from an index that
 * jumps past each closing marker. An unpaired "**" and everything after it become one plain span,
 * with the marker kept.
 */
using System;
using System.Collections.Generic;

namespace Quadenix.Bootstrapper;

public static class MarkdownInline
{
    public static Span[] Parse(string text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<Span>();

        var spans = new List<Span>();
        var index = 0;

        while (index < text.Length)
        {
            // Example: "a **b** c" gives "a " plain, "b" bold and " c" plain, while "x **y" gives
            // "x " and "**y", both plain.
            var boldStart = text.IndexOf("**", index, StringComparison.Ordinal);
            if (boldStart < 0)
            {
                spans.Add(new Span(text.Substring(index), bold: false));
                break;
            }

            if (boldStart > index)
            {
                spans.Add(new Span(text.Substring(index, boldStart - index), bold: false));
            }

            var boldEnd = text.IndexOf("**", boldStart + 2, StringComparison.Ordinal);
            if (boldEnd < 0)
            {
                spans.Add(new Span(text.Substring(boldStart), bold: false));
                break;
            }

            // "****" yields an empty bold span. TextBlockMarkdown skips empty spans when building
            // runs.
            spans.Add(new Span(text.Substring(boldStart + 2, boldEnd - (boldStart + 2)), bold: true));
            index = boldEnd + 2;
        }

        return spans.ToArray();
    }

    public static string ToPlainText(string text)
    {
        var spans = Parse(text);
        if (spans.Length == 0)
            return string.Empty;

        // The total length is summed first so the joined text can be copied into one exactly sized
        // char array.
        var length = 0;
        foreach (var span in spans)
            length += span.Text.Length;

        var chars = new char[length];
        var position = 0;
        foreach (var span in spans)
        {
            span.Text.CopyTo(0, chars, position, span.Text.Length);
            position += span.Text.Length;
        }

        return new string(chars);
    }

    public readonly struct Span
    {
        public Span(string text, bool bold)
        {
            Text = text;
            Bold = bold;
        }

        public string Text { get; }
        public bool Bold { get; }
    }
}
