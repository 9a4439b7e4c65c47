namespace ZalveRel;

/// <summary>The browser pages /view (show screen) and /control (remote). They are embedded in
/// the assembly, so the program ships as one file with no web folder to lose or keep in step.</summary>
public static class WebAssets
{
    /// <summary>The page for a lower-cased path without a trailing slash, or null so that every
    /// other path goes on to the API.</summary>
    public static (string type, byte[] body)? Get(string path)
    {
        if (path is not ("/view" or "/control")) return null;
        // The csproj names the resources "Web.view.html" and "Web.control.html".
        using var page = typeof(WebAssets).Assembly.GetManifestResourceStream("Web." + path[1..] + ".html")!;
        using var body = new MemoryStream();
        page.CopyTo(body);
        return ("text/html", body.ToArray());
    }
}
