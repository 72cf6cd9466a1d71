// Stand-in for the Microsoft.Web.WebView2 package, used on machines without the WebView2 runtime.
// A plain control that keeps its address; navigation goes through its CoreWebView2, which has no
// browser engine and so never shows a page.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Uri source;

    public CoreWebView2 CoreWebView2 { get; private set; }

    /// <summary>The address of the last navigation; setting it navigates once CoreWebView2 exists.</summary>
    public Uri Source
    {
        get => CoreWebView2?.SourceUri ?? source;
        set
        {
            if (CoreWebView2 is null) source = value;
            else CoreWebView2.Navigate(value.AbsoluteUri);
        }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        if (CoreWebView2 is null)
        {
            CoreWebView2 = new CoreWebView2(this);
            // An address set before initialisation is navigated to now, as the real control does.
            if (source is not null) CoreWebView2.Navigate(source.AbsoluteUri);
        }
        return Task.CompletedTask;
    }
}
