/*
 * Adds an attached Text property to TextBlock that renders "**"-marked text as bold. Each change
 * re-parses the value with MarkdownInline.Parse and rebuilds the TextBlock's Inlines as Runs, with
 * bold spans set to SemiBold.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Quadenix.Bootstrapper;

public static class TextBlockMarkdown
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text",
            typeof(string),
            typeof(TextBlockMarkdown),
            new PropertyMetadata(null, OnTextChanged));

    public static void SetText(TextBlock element, string value)
    {
        element.SetValue(TextProperty, value);
    }

    public static string GetText(TextBlock element)
    {
        return (string)element.GetValue(TextProperty);
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Attaching the property to anything other than a TextBlock has no effect.
        if (d is not TextBlock textBlock)
            return;

        // Existing inlines are removed first, so each value replaces the display instead of
        // appending to it. A null value leaves the TextBlock empty.
        textBlock.Inlines.Clear();

        foreach (var span in MarkdownInline.Parse(e.NewValue as string ?? string.Empty))
        {
            if (string.IsNullOrEmpty(span.Text))
                continue;

            var run = new Run(span.Text);
            if (span.Bold)
                run.FontWeight = FontWeights.SemiBold;
            textBlock.Inlines.Add(run);
        }
    }
}
