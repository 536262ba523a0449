/*
 * Converts a small subset of Markdown into a complete standalone HTML page with embedded CSS.
 * Render walks the input one line at a time and keeps two pieces of state: whether it is inside a
 * fenced code block, and a stack of open list tags. Headings, paragraphs and code fences close any
 * open list before writing. List items open or switch lists through EnsureList. Heading, list and
 * paragraph text goes through RenderInline for escaping and bold or code markup, while code-block
 * lines are only HTML-encoded. A code block or list still open at the end of input is closed
 * before the body ends.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Quadenix.Bootstrapper;

public static class MarkdownHtmlRenderer
{
    public static string Render(string markdown)
    {
        var html = new StringBuilder();
        html.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\" />");
        html.AppendLine("<style>");
        html.AppendLine("body{font-family:'Segoe UI',sans-serif;color:#2d2d2d;background:#fffaf3;margin:0;padding:16px;}");
        html.AppendLine("h1,h2,h3{margin:16px 0 8px;color:#2d2d2d;}");
        html.AppendLine("p{margin:6px 0;line-height:1.5;}");
        html.AppendLine("ul,ol{margin:6px 0 6px 18px;padding:0;}");
        html.AppendLine("li{margin:4px 0;}");
        html.AppendLine("pre{background:#f7f0e8;padding:10px;border-radius:8px;overflow:auto;}");
        html.AppendLine("code{font-family:Consolas,monospace;font-size:12px;}");
        html.AppendLine("</style></head><body>");

        var lines = markdown.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        var inCodeBlock = false;
        // Holds at most one entry in practice, because EnsureList closes every open list before
        // pushing a new one, so lists never nest.
        var listStack = new Stack<string>();

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();
            // A fence line toggles code mode and is never written itself, so any text after the
            // backticks on that line is dropped.
            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                if (inCodeBlock)
                {
                    html.AppendLine("</code></pre>");
                    inCodeBlock = false;
                }
                else
                {
                    // An open list is closed first so the pre block does not end up inside ul or
                    // ol.
                    CloseLists(html, listStack);
                    html.AppendLine("<pre><code>");
                    inCodeBlock = true;
                }

                continue;
            }

            if (inCodeBlock)
            {
                // Code lines are encoded but not passed to RenderInline, so "**" and backticks
                // stay literal. Leading indentation survives, because only trailing whitespace was
                // trimmed.
                html.AppendLine(WebUtility.HtmlEncode(line));
                continue;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                CloseLists(html, listStack);
                continue;
            }

            // Only one to three hashes followed by a space make a heading. "#### x" or "#x" falls
            // through to a paragraph.
            if (line.StartsWith("### "))
            {
                CloseLists(html, listStack);
                html.AppendLine($"<h3>{RenderInline(line.Substring(4))}</h3>");
                continue;
            }

            if (line.StartsWith("## "))
            {
                CloseLists(html, listStack);
                html.AppendLine($"<h2>{RenderInline(line.Substring(3))}</h2>");
                continue;
            }

            if (line.StartsWith("# "))
            {
                CloseLists(html, listStack);
                html.AppendLine($"<h1>{RenderInline(line.Substring(2))}</h1>");
                continue;
            }

            // Only the "1)" form counts as an ordered item. A line like "1. x" becomes a
            // paragraph. The number itself is discarded, so the browser renumbers the items from
            // 1.
            var orderedMatch = Regex.Match(line, @"^\d+\)\s+(.+)");
            if (orderedMatch.Success)
            {
                EnsureList(html, listStack, "ol");
                html.AppendLine($"<li>{RenderInline(orderedMatch.Groups[1].Value)}</li>");
                continue;
            }

            if (line.StartsWith("- "))
            {
                EnsureList(html, listStack, "ul");
                html.AppendLine($"<li>{RenderInline(line.Substring(2))}</li>");
                continue;
            }

            // Every other non-blank line becomes its own paragraph and closes any list.
            // Consecutive lines are not joined, and an indented continuation of a list item ends
            // that list.
            CloseLists(html, listStack);
            html.AppendLine($"<p>{RenderInline(line)}</p>");
        }

        if (inCodeBlock)
        {
            html.AppendLine("</code></pre>");
        }

        CloseLists(html, listStack);
        html.AppendLine("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// The text is encoded before the regexes run, so raw HTML in it appears literally; "**" and
    /// backticks pass through HtmlEncode unchanged and still match. The lazy patterns pair the
    /// nearest markers: "**a** and **b**" gives two strong elements, and a lone "**" stays as text.
    /// </summary>
    private static string RenderInline(string text)
    {
        var encoded = WebUtility.HtmlEncode(text);
        encoded = Regex.Replace(encoded, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
        encoded = Regex.Replace(encoded, @"`(.+?)`", "<code>$1</code>");
        return encoded;
    }

    private static void EnsureList(StringBuilder html, Stack<string> listStack, string type)
    {
        // A run of "- " items keeps one ul open. Switching to "1)" items closes it and opens an
        // ol.
        if (listStack.Count == 0 || listStack.Peek() != type)
        {
            CloseLists(html, listStack);
            html.AppendLine($"<{type}>");
            listStack.Push(type);
        }
    }

    private static void CloseLists(StringBuilder html, Stack<string> listStack)
    {
        while (listStack.Count > 0)
        {
            var type = listStack.Pop();
            html.AppendLine($"</{type}>");
        }
    }
}
