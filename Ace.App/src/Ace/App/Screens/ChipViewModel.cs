namespace Ace.App.Screens;

/// <summary>One category chip: its name, and whether it is the category being shown.</summary>
public sealed class ChipViewModel : ViewModelBase
{
    private bool _isOn;

    public ChipViewModel(string name) => Name = name;

    public string Name { get; }

    /// <summary>True for the chip of the current category.</summary>
    public bool IsOn { get => _isOn; set => Set(ref _isOn, value); }
}
