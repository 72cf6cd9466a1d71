// Stand-in for the Microsoft.Web.WebView2 package, used on machines without the WebView2 runtime.
// The cookie store lives in memory for the life of the view: cookies are added, listed and deleted
// there, and expired ones are left out of the lists.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2CookieManager
{
    private readonly List<CoreWebView2Cookie> cookies = [];

    internal CoreWebView2CookieManager() { }

    public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) =>
        new() { Name = name, Value = value, Domain = domain, Path = path };

    public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
    {
        DeleteCookie(cookie);
        cookies.Add(cookie.Copy());
    }

    public void DeleteCookie(CoreWebView2Cookie cookie) =>
        cookies.RemoveAll(stored => stored.Name == cookie.Name
            && string.Equals(stored.Domain, cookie.Domain, StringComparison.OrdinalIgnoreCase)
            && stored.Path == cookie.Path);

    public void DeleteAllCookies() => cookies.Clear();

    /// <summary>All live cookies when uri is null or empty, else those a request to uri would send.</summary>
    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
    {
        cookies.RemoveAll(cookie => !cookie.IsSession && cookie.Expires.ToUniversalTime() <= DateTime.UtcNow);
        var target = string.IsNullOrEmpty(uri) ? null : new Uri(uri, UriKind.Absolute);
        return Task.FromResult(cookies.Where(cookie => target is null || Matches(cookie, target)).Select(cookie => cookie.Copy()).ToList());
    }

    private static bool Matches(CoreWebView2Cookie cookie, Uri target)
    {
        var domain = cookie.Domain.TrimStart('.');
        bool hostMatches = string.Equals(target.Host, domain, StringComparison.OrdinalIgnoreCase)
            || target.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
        return hostMatches
            && target.AbsolutePath.StartsWith(string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path, StringComparison.Ordinal)
            && (!cookie.IsSecure || target.Scheme == Uri.UriSchemeHttps);
    }
}

public sealed class CoreWebView2Cookie
{
    private DateTime expires;

    internal CoreWebView2Cookie() { }

    public string Name { get; internal set; }

    public string Value { get; set; }

    public string Domain { get; internal set; }

    public string Path { get; internal set; }

    public bool IsSecure { get; set; }

    public bool IsHttpOnly { get; set; }

    /// <summary>True until an expiry is set.</summary>
    public bool IsSession { get; private set; } = true;

    public DateTime Expires
    {
        get => expires;
        set { expires = value; IsSession = false; }
    }

    internal CoreWebView2Cookie Copy() => (CoreWebView2Cookie)MemberwiseClone();
}
