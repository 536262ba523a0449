/*
 * Checks MarkdownHtmlRenderer, which turns a small Markdown subset into an HTML page, and
 * MarkdownInline, which splits text into bold and plain runs. Expected HTML is matched as whole
 * lines through Lines, which joins with Environment.NewLine and adds one more at the end.
 */
using Quadenix.Bootstrapper;
using Xunit;

// Job 9 (the raw summary as HTML) and job 13 (bold runs in text blocks).
public class MarkdownTests
{
    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines) + Environment.NewLine;

    [Fact]
    public void Renderer_turns_headings_lists_and_paragraphs_into_html()
    {
        // Per the expected output: "1)" opens an ordered list but "1." is a paragraph, a change of
        // marker closes one list and opens another, and a blank line splits "- a" and "- b" into
        // two lists.
        var html = MarkdownHtmlRenderer.Render(string.Join("\n",
            "# Title", "## Part", "### Detail",
            "1) first **bold**", "2) second `code`", "- switched",
            "1. not a list", "- a", "", "- b"));

        Assert.Contains(Lines("<h1>Title</h1>", "<h2>Part</h2>", "<h3>Detail</h3>"), html);
        Assert.Contains(Lines(
            "<ol>", "<li>first <strong>bold</strong></li>", "<li>second <code>code</code></li>", "</ol>",
            "<ul>", "<li>switched</li>", "</ul>",
            "<p>1. not a list</p>",
            "<ul>", "<li>a</li>", "</ul>",
            "<ul>", "<li>b</li>", "</ul>"), html);
    }

    [Fact]
    public void Renderer_encodes_code_and_text_and_closes_an_unterminated_fence()
    {
        // The second fence is never closed, so "last" lands in a code block closed at the end of
        // the page; fenced lines are HTML-encoded and keep their asterisks.
        var html = MarkdownHtmlRenderer.Render(string.Join("\r\n",
            "- open list", "```tree", "<b>**kept**</b>", "```", "Say <script> & **it**", "```", "last"));

        Assert.Contains(Lines("</ul>", "<pre><code>", "&lt;b&gt;**kept**&lt;/b&gt;", "</code></pre>"), html);
        Assert.Contains("<p>Say &lt;script&gt; &amp; <strong>it</strong></p>", html);
        Assert.EndsWith(Lines("<pre><code>", "last", "</code></pre>", "</body></html>"), html);
    }

    [Fact]
    public void Inline_parse_splits_bold_runs_and_keeps_an_unmatched_marker()
    {
        Assert.Equal(
            [("a ", false), ("b", true), (" c ", false), ("**d", false)],
            MarkdownInline.Parse("a **b** c **d").Select(span => (span.Text, span.Bold)));
        // Null input yields no spans rather than throwing.
        Assert.Empty(MarkdownInline.Parse(null!));
    }

    [Fact]
    public void ToPlainText_drops_the_bold_markers()
    {
        Assert.Equal("a b c", MarkdownInline.ToPlainText("a **b** c"));
        Assert.Equal(string.Empty, MarkdownInline.ToPlainText(string.Empty));
    }
}
