// Stand-in for the Microsoft.Web.WebView2 package, used on machines without the WebView2 runtime.
// There is no browser engine here: the environment only reports that it is the stand-in.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    public static string GetAvailableBrowserVersionString() => "0.0.0.0 (WebView2 stand-in, no browser engine)";

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) =>
        Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
    {
        AdditionalBrowserArguments = additionalBrowserArguments;
    }

    public string AdditionalBrowserArguments { get; }
}
