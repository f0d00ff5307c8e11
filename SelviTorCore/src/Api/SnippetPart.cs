namespace SelviTor.Core.Api;

/// <summary>
/// One fragment of a snippet: plain <see cref="Text"/> plus whether it matched a query term.
/// </summary>
public sealed record SnippetPart(string Text, bool Hit);
