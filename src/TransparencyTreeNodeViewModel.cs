/*
 * Holds one node of a bindable tree. The text fields and Parent are fixed at construction,
 * Children is filled afterwards, and each of the three flags notifies bindings on every set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Quadenix.Bootstrapper;

/// <summary>
/// One node of the transparency tree. IsVisible, IsExpanded and IsSelected raise PropertyChanged so
/// the tree view follows search, selection and keyboard changes made by TransparencyViewModel.
/// </summary>
public sealed class TransparencyTreeNodeViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Nodes start visible, so an unfiltered tree shows every node.
    /// </summary>
    private bool isVisible = true;
    private bool isExpanded;
    private bool isSelected;

    public TransparencyTreeNodeViewModel(
        string displayLabel,
        string format,
        string why,
        string frequency,
        TransparencyTreeNodeViewModel? parent)
    {
        Label = displayLabel;
        Format = format;
        Why = why;
        Frequency = frequency;
        Parent = parent;
    }

    public string Label { get; }
    public string Format { get; }
    public string Why { get; }
    public string Frequency { get; }
    /// <summary>
    /// Null at a root; lets code walk up from a node to its ancestors.
    /// </summary>
    public TransparencyTreeNodeViewModel? Parent { get; }
    public ObservableCollection<TransparencyTreeNodeViewModel> Children { get; } = new();

    public bool IsVisible
    {
        get => isVisible;
        set
        {
            // The setter does not compare values, so setting the same value still raises
            // PropertyChanged.
            isVisible = value;
            OnPropertyChanged(nameof(IsVisible));
        }
    }

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
        }
    }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name)
    {
        // ?. reads the handler once, so a subscriber leaving between the check and the call cannot
        // cause a null call.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
