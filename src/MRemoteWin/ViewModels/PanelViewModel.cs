namespace MRemoteWin.ViewModels;

/// <summary>
/// VM of a single session panel in the panel strip
/// </summary>
public sealed class PanelViewModel : ObservableObject
{
    /// <summary>
    /// Count and IsActive notify only on a real change, through Set; Name is fixed at construction
    /// and never notifies.
    /// </summary>
    private int _count;
    private bool _isActive;

    /// <summary>
    /// Instantiates itself
    /// </summary>
    /// <param name="name">Description of a panel or a tag to associate with the panel</param>
    public PanelViewModel(string name) => Name = name;

    /// <summary>
    /// Description of a panel or a tag to associate with the panel
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// How many sessions the panel holds
    /// </summary>
    public int Count { get => _count; set => Set(ref _count, value); }

    /// <summary>
    /// Whether the panel is active
    /// </summary>
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
}
