namespace MRemoteWin.ViewModels;

using System.Collections.Generic;
#pragma warning disable CS1591

/// <summary>
/// Generic option with a value and a title
/// </summary>
public sealed record Option<T>(T Value, string Title);

/// <summary>
/// Titled group of icon style options
/// </summary>
public sealed record IconGroupView(string Title, IReadOnlyList<StyleOption> Icons);
#pragma warning restore CS1591
