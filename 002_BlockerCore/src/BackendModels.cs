namespace Blocker.Core;

/// <summary>
/// Positional record, so the order of the three flags is the constructor order.
/// </summary>
public sealed record ServerFlags(bool Uninstall, bool ShortForm, bool Accessibility);
public sealed record ServerKeyword(int Id, string Keyword);
