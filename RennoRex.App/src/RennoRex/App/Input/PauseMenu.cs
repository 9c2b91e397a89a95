namespace RennoRex.App.Input;

/// <summary>A navigation input of the pause menu.</summary>
public enum MenuInput
{
    Up,
    Down,
    Left,
    Right,
    Select,
    Back,
}

/// <summary>What a menu input asked for.</summary>
public enum MenuResult
{
    None,
    /// <summary>The menu closed and the game goes on.</summary>
    Resume,
    ToggleFullscreen,
    Restart,
    Quit,
}

/// <summary>The kinds of pause menu entry; each kind answers the menu inputs its own way.</summary>
public enum MenuItemKind
{
    /// <summary>Selecting it does it: resume, restart, quit, full screen.</summary>
    Action,
    /// <summary>On and off: a cheat.</summary>
    Toggle,
    /// <summary>Left and right pick one of several values: a DIP setting.</summary>
    Choice,
    /// <summary>Left and right move a level: the volume.</summary>
    Slider,
    /// <summary>A control binding waiting for a new key.</summary>
    Rebind,
    /// <summary>Puts a control binding back to its default.</summary>
    ResetBinding,
}

/// <summary>
/// The pause menu's state: its entries, the selection and what each input does. It draws
/// nothing (<see cref="RennoRex.App.Graphics.MenuLayer"/> does) and runs nothing: the inputs
/// come from <see cref="InputFront"/> and the choices go out as <see cref="MenuResult"/>s and
/// events.
/// </summary>
/// <remarks>
/// Entries, top to bottom: Resume, the volume and full screen (when <see cref="Configure"/>
/// offers them), the DIP settings and cheats the game added, Restart (when offered), Quit.
/// <see cref="Version"/> changes with anything shown, so the layer redraws only then.
/// </remarks>
public sealed class PauseMenu
{
    /// <summary>The volume slider's step.</summary>
    public const double VolumeStep = 0.1;

    /// <summary>The slider's top, as for <c>--volume</c>.</summary>
    public const double MaxVolume = 4;

    private sealed class Item
    {
        public MenuItemKind Kind;
        public string Id = "";
        public string Title = "";
        public string[] Values = [];
        public int Index;
    }

    private readonly List<Item> _dips = new();
    private readonly List<Item> _cheats = new();
    private List<Item> _items = new();
    private bool _volume, _fullscreen, _restart;
    private bool _dipsChanged;

    public PauseMenu() => Rebuild();

    public bool IsOpen { get; private set; }

    /// <summary>Changes whenever anything the menu shows changes.</summary>
    public int Version { get; private set; }

    public string Title => "PAUSED";

    /// <summary>The line under the entries: a reminder once a DIP setting waits for a restart, else empty.</summary>
    public string Note => _dipsChanged ? (_restart ? "Restart to apply the new settings" : "The new settings apply at the next start") : "";

    /// <summary>The entries' texts, in order.</summary>
    public IReadOnlyList<string> Labels => _items.Select(Label).ToList();

    /// <summary>The selected entry's position in <see cref="Labels"/>.</summary>
    public int Selected { get; private set; }

    public MenuItemKind SelectedKind => _items[Selected].Kind;

    /// <summary>The volume the slider shows, as a multiplier.</summary>
    public double Volume { get; private set; } = 1;

    /// <summary>The full-screen state the entry shows.</summary>
    public bool Fullscreen { get; private set; }

    /// <summary>The player moved the volume slider; the new multiplier.</summary>
    public event Action<double>? VolumeChanged;

    /// <summary>A DIP setting's id and the index of its new value.</summary>
    public event Action<string, int>? DipChanged;

    /// <summary>A cheat's id and whether it is now on.</summary>
    public event Action<string, bool>? CheatChanged;

    /// <summary>Which of the common entries this game offers.</summary>
    public void Configure(bool volume, bool fullscreen, bool restart)
    {
        _volume = volume;
        _fullscreen = fullscreen;
        _restart = restart;
        Rebuild();
    }

    /// <summary>Adds a DIP setting: its id, title, value labels and the value now set.</summary>
    public void AddDip(string id, string title, string[] values, int index)
    {
        _dips.Add(new Item { Kind = MenuItemKind.Choice, Id = id, Title = title, Values = values, Index = Math.Clamp(index, 0, values.Length - 1) });
        Rebuild();
    }

    /// <summary>Shows another value for a DIP setting without raising <see cref="DipChanged"/>.</summary>
    public void SetDipValue(string id, int index)
    {
        foreach (var d in _dips.Where(d => d.Id == id && d.Index != index))
        {
            d.Index = Math.Clamp(index, 0, d.Values.Length - 1);
            Version++;
        }
    }

    /// <summary>Adds a cheat, on or off.</summary>
    public void AddCheat(string id, string label, bool on)
    {
        _cheats.Add(new Item { Kind = MenuItemKind.Toggle, Id = id, Title = label, Index = on ? 1 : 0 });
        Rebuild();
    }

    /// <summary>Sets the slider without raising <see cref="VolumeChanged"/>.</summary>
    public void SetVolume(double volume)
    {
        Volume = Math.Clamp(volume, 0, MaxVolume);
        Version++;
    }

    /// <summary>Sets the full-screen entry's state.</summary>
    public void SetFullscreen(bool on)
    {
        if (Fullscreen == on) return;
        Fullscreen = on;
        Version++;
    }

    /// <summary>Opens the menu on its first entry.</summary>
    public void Open()
    {
        if (IsOpen) return;
        IsOpen = true;
        Selected = 0;
        Version++;
    }

    /// <summary>Runs one menu input.</summary>
    public MenuResult Apply(MenuInput input)
    {
        if (!IsOpen) return MenuResult.None;
        var item = _items[Selected];
        switch (input)
        {
            case MenuInput.Up:
                Selected = (Selected + _items.Count - 1) % _items.Count;
                Version++;
                return MenuResult.None;
            case MenuInput.Down:
                Selected = (Selected + 1) % _items.Count;
                Version++;
                return MenuResult.None;
            case MenuInput.Back:
                return Close(MenuResult.Resume);
            case MenuInput.Left or MenuInput.Right:
                return Change(item, input == MenuInput.Right ? 1 : -1);
            default:
                return item.Kind switch
                {
                    MenuItemKind.Action => item.Id switch
                    {
                        "resume" => Close(MenuResult.Resume),
                        "restart" => Close(MenuResult.Restart),
                        "quit" => Close(MenuResult.Quit),
                        // Full screen changes at once; the menu stays open over it.
                        _ => MenuResult.ToggleFullscreen,
                    },
                    MenuItemKind.Toggle => Change(item, 1),
                    _ => MenuResult.None,
                };
        }
    }

    private MenuResult Change(Item item, int step)
    {
        switch (item.Kind)
        {
            case MenuItemKind.Slider:
                // Whole steps: 0.95 moved up becomes 1.0, not 1.05.
                double next = Math.Clamp(Math.Round(Volume / VolumeStep) * VolumeStep + step * VolumeStep, 0, MaxVolume);
                if (next == Volume) return MenuResult.None;
                Volume = Math.Round(next, 3);
                Version++;
                VolumeChanged?.Invoke(Volume);
                return MenuResult.None;
            case MenuItemKind.Choice:
                // The values wrap round at both ends.
                item.Index = (item.Index + step + item.Values.Length) % item.Values.Length;
                _dipsChanged = true;
                Version++;
                DipChanged?.Invoke(item.Id, item.Index);
                return MenuResult.None;
            case MenuItemKind.Toggle:
                item.Index = 1 - item.Index;
                Version++;
                CheatChanged?.Invoke(item.Id, item.Index == 1);
                return MenuResult.None;
            case MenuItemKind.Action when item.Id == "fullscreen":
                return MenuResult.ToggleFullscreen;
            default:
                return MenuResult.None;
        }
    }

    private MenuResult Close(MenuResult result)
    {
        IsOpen = false;
        Version++;
        return result;
    }

    private string Label(Item item) => item.Kind switch
    {
        MenuItemKind.Slider => $"Volume  {Math.Round(Volume * 100)} %",
        MenuItemKind.Choice => $"{item.Title}: {item.Values[item.Index]}",
        MenuItemKind.Toggle => $"{item.Title}: {(item.Index == 1 ? "On" : "Off")}",
        _ when item.Id == "fullscreen" => "Full screen: " + (Fullscreen ? "On" : "Off"),
        _ => item.Title,
    };

    private void Rebuild()
    {
        var items = new List<Item> { new() { Kind = MenuItemKind.Action, Id = "resume", Title = "Resume" } };
        if (_volume) items.Add(new Item { Kind = MenuItemKind.Slider, Id = "volume", Title = "Volume" });
        if (_fullscreen) items.Add(new Item { Kind = MenuItemKind.Action, Id = "fullscreen", Title = "Full screen" });
        items.AddRange(_dips);
        items.AddRange(_cheats);
        if (_restart) items.Add(new Item { Kind = MenuItemKind.Action, Id = "restart", Title = "Restart" });
        items.Add(new Item { Kind = MenuItemKind.Action, Id = "quit", Title = "Quit game" });
        _items = items;
        Selected = Math.Min(Selected, _items.Count - 1);
        Version++;
    }
}
