/*
 * A window that shows Markdown as an HTML page in a WebView2 control, or as raw text if that
 * fails. When the window loads, the text is rendered by MarkdownHtmlRenderer. TryLoadWebViewAsync
 * then creates a WebView2 environment with its own user-data folder, initialises the control and
 * navigates to the HTML. Any exception along that path makes the window hide the WebView and show
 * the unrendered Markdown in the fallback TextBlock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Quadenix.Bootstrapper;

public sealed partial class TransparencyRawSummaryWindow : Window
{
    private readonly string markdown;

    public TransparencyRawSummaryWindow(string markdown)
    {
        InitializeComponent();
        // Null becomes empty, so rendering and the fallback never receive null.
        this.markdown = markdown ?? string.Empty;
        Loaded += TransparencyRawSummaryWindow_OnLoaded;
    }

    /// <summary>
    /// This is async void because it is an event handler. TryLoadWebViewAsync catches its own
    /// exceptions, so the await here does not throw from WebView2 setup.
    /// </summary>
    private async void TransparencyRawSummaryWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        var html = MarkdownHtmlRenderer.Render(markdown);
        var loaded = await TryLoadWebViewAsync(html);
        if (loaded)
        {
            RawSummaryFallback.Visibility = Visibility.Collapsed;
            RawSummaryWebView.Visibility = Visibility.Visible;
            return;
        }

        RawSummaryWebView.Visibility = Visibility.Collapsed;
        RawSummaryFallback.Text = markdown;
        RawSummaryFallback.Visibility = Visibility.Visible;
    }

    private async Task<bool> TryLoadWebViewAsync(string html)
    {
        try
        {
            var userData = GetWebView2UserDataFolder();
            // A null browser folder selects the installed WebView2 runtime. The user-data folder
            // is passed explicitly.
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await RawSummaryWebView.EnsureCoreWebView2Async(environment);
            RawSummaryWebView.NavigateToString(html);
            return true;
        }
        catch
        {
            // Every exception, including a missing runtime or a failed folder creation, maps to
            // false and triggers the fallback.
            return false;
        }
    }

    private static string GetWebView2UserDataFolder()
    {
        var root = WebView2FailSafe.UserDataFolder(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            purpose: "raw",
            processId: Process.GetCurrentProcess().Id);

        // The folder is created before CreateAsync receives it.
        Directory.CreateDirectory(root);
        return root;
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
