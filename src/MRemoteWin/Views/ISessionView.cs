using System.Windows;

namespace MRemoteWin.Views;

/// <summary>What a tab shows for one session: the protocol's own view inside its <see cref="SessionHost"/>.</summary>
public interface ISessionView : IDisposable
{
    /// <summary>The element the tab's pane holds.</summary>
    FrameworkElement Element { get; }

    /// <summary>Starts the connection; progress and failure reach the session.</summary>
    void Connect();

    /// <summary>Gives the session the keyboard.</summary>
    void FocusSession();
}
