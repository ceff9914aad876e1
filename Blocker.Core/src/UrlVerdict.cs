namespace Blocker.Core;

/// <summary>
/// The three mutually exclusive states a URL check can end in.
/// </summary>
public enum UrlVerdict
{
    /// <summary>No web rule matches — pass through untouched.</summary>
    Allow,

    /// <summary>Redirect to the default search engine homepage.</summary>
    RedirectHome,

    /// <summary>Block the page outright.</summary>
    Block,
}
