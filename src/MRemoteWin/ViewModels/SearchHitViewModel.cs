using System;
using MRemoteWin.Core;

namespace MRemoteWin.ViewModels;

/// <summary>One result of a connection search, bound to its row.</summary>
public sealed class SearchHitViewModel : ObservableObject
{
    /// <summary>One result.</summary>
    public SearchHitViewModel(SearchHit hit, string query)
    {
        Id = hit.Id;
        Name = hit.Name;
        Host = hit.Host;
        // An empty folder path gives an empty PathText.
        PathText = string.Join(" › ", hit.FolderPath);

        // The row shows the section the search matched, so the user sees why it is listed.
        var range = ConnectionTree.MatchRange(hit.Name, query);
        // A null range means no match: the whole name goes to Before, and Match and After stay
        // empty.
        if (range is var (start, length))
        {
            // start and start + length must lie within Name, or slicing throws. For "web-prod"
            // with range (4, 4): Before "web-", Match "prod", After "".
            Before = hit.Name[..start];
            Match  = hit.Name.Substring(start, length);
            After  = hit.Name[(start + length)..];
        }
        else
        {
            Before = hit.Name;
        }
    }

    /// <summary>The connection the result is.</summary>
    public Guid Id { get; }

    /// <summary>What the result is named.</summary>
    public string Name { get; }

    /// <summary>The part of the name before the match.</summary>
    public string Before { get; } = "";

    /// <summary>The part of the name the search matched.</summary>
    public string Match { get; } = "";

    /// <summary>The part of the name after the match.</summary>
    public string After { get; } = "";

    /// <summary>What it connects to.</summary>
    public string Host { get; }

    /// <summary>Where it sits, so that two results with the same name can be told apart.</summary>
    public string PathText { get; }

    private bool _isSelected;

    /// <summary>The row the keyboard has gone to - lit an accent, but not yet connected.</summary>
    public bool IsSelected { get => _isSelected; internal set => Set(ref _isSelected, value); }
}
