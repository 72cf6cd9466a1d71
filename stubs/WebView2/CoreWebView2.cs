// Stand-in for the Microsoft.Web.WebView2 package, used on machines without the WebView2 runtime.
// It keeps the address and raises the navigation events, but every navigation fails with
// CannotConnect (an address that is not absolute fails the same way and leaves the address as it
// was), and DevTools protocol calls end in a NotSupportedException: no page is ever served.
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2
{
    private readonly Control owner;

    internal CoreWebView2(Control owner)
    {
        this.owner = owner;
    }

    public CoreWebView2Settings Settings { get; } = new();

    public CoreWebView2CookieManager CookieManager { get; } = new();

    public string Source => SourceUri?.AbsoluteUri ?? "about:blank";

    internal Uri SourceUri { get; private set; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

    // No page is ever opened, so these three are never raised.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }

    public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening { add { } remove { } }

    public event EventHandler<CoreWebView2ClientCertificateRequestedEventArgs> ClientCertificateRequested { add { } remove { } }

    public void Navigate(string uri)
    {
        Uri.TryCreate(uri, UriKind.Absolute, out var target);
        // Like the real control, the events come after Navigate returns when the window exists.
        if (owner.IsHandleCreated) owner.BeginInvoke(new Action(() => RunNavigation(uri, target)));
        else RunNavigation(uri, target);
    }

    private void RunNavigation(string uri, Uri target)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(target?.AbsoluteUri ?? uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus.OperationCanceled));
            return;
        }
        if (target is not null) SourceUri = target;
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus.CannotConnect));
    }

    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) =>
        Task.FromException<string>(new NotSupportedException(
            "The WebView2 stand-in has no browser engine and cannot run the DevTools protocol method " + methodName + "."));

    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName) => new();
}

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;

    public bool IsStatusBarEnabled { get; set; } = true;

    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
}

public enum CoreWebView2WebErrorStatus
{
    /// <summary>
    /// Only two of WebView2's error statuses exist in this stub.
    /// </summary>
    CannotConnect,
    OperationCanceled,
}

public enum CoreWebView2ScriptDialogKind
{
    Alert,
    Confirm,
    Prompt,
    Beforeunload,
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri)
    {
        Uri = uri;
    }

    public string Uri { get; }

    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus webErrorStatus)
    {
        WebErrorStatus = webErrorStatus;
    }

    /// <summary>
    /// IsSuccess is always false and HttpStatusCode always 0 here, even for a cancelled navigation.
    /// WebView2 reports the real outcome and status code.
    /// </summary>
    public bool IsSuccess => false;

    public CoreWebView2WebErrorStatus WebErrorStatus { get; }

    public int HttpStatusCode => 0;
}

// The stand-in never opens pages, so the event arguments below are never made; their types are
// here because the program's handlers read them.
public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    private CoreWebView2NewWindowRequestedEventArgs() { }

    public string Uri { get; }

    public bool Handled { get; set; }
}

public sealed class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
{
    private CoreWebView2ScriptDialogOpeningEventArgs() { }

    public string Message { get; }

    public CoreWebView2ScriptDialogKind Kind { get; }

    /// <summary>
    /// Does nothing in this stub, whereas WebView2's Accept answers the script dialog as if OK were
    /// pressed.
    /// </summary>
    public void Accept() { }
}

public sealed class CoreWebView2ClientCertificateRequestedEventArgs : EventArgs
{
    private CoreWebView2ClientCertificateRequestedEventArgs() { }

    public string Host { get; }

    public IReadOnlyList<CoreWebView2ClientCertificate> MutuallyTrustedCertificates { get; } = [];

    public CoreWebView2ClientCertificate SelectedCertificate { get; set; }

    public bool Cancel { get; set; }

    public bool Handled { get; set; }

    public CoreWebView2Deferral GetDeferral() => new();
}

public sealed class CoreWebView2ClientCertificate
{
    private readonly X509Certificate2 certificate;

    internal CoreWebView2ClientCertificate(X509Certificate2 certificate)
    {
        this.certificate = certificate;
    }

    public string DisplayName => certificate.GetNameInfo(X509NameType.SimpleName, false);

    public DateTime ValidTo => certificate.NotAfter;

    public X509Certificate2 ToX509Certificate2() => certificate;
}

public sealed class CoreWebView2Deferral
{
    internal CoreWebView2Deferral() { }

    /// <summary>
    /// Does nothing here, whereas in WebView2, Complete lets the deferred event go on.
    /// </summary>
    public void Complete() { }
}

public sealed class CoreWebView2DevToolsProtocolEventReceiver
{
    internal CoreWebView2DevToolsProtocolEventReceiver() { }

    /// <summary>
    /// Handlers are discarded here, so none is ever called, unlike with WebView2's receiver.
    /// </summary>
    public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived { add { } remove { } }
}

public sealed class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
{
    private CoreWebView2DevToolsProtocolEventReceivedEventArgs() { }

    public string ParameterObjectAsJson { get; }
}
