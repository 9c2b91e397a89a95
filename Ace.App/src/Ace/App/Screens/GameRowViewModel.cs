using System.Globalization;
using System.Windows.Media;
using Ace.App.Art;
using Ace.Core.Catalog;
using Ace.Core.Library;

namespace Ace.App.Screens;

/// <summary>
/// One line of the game list. Kept per game and updated in place by
/// <see cref="LauncherViewModel.Sync"/>, so the list never sees a remove/add pair.
/// </summary>
public sealed class GameRowViewModel : ViewModelBase
{
    private string _title = "";
    private string _info = "";
    private bool _isSelected;
    private bool _isFavourite;
    private string _versionLabel = "";
    private string _warning = "";
    private ImageSource? _thumb;

    public GameRowViewModel(string gameId) => GameId = gameId;

    public string GameId { get; }
    public string Title { get => _title; private set => Set(ref _title, value); }

    /// <summary>The year and categories, as "1983 · Action".</summary>
    public string Info { get => _info; private set => Set(ref _info, value); }
    public bool IsSelected { get => _isSelected; private set => Set(ref _isSelected, value); }
    public bool IsFavourite { get => _isFavourite; private set => Set(ref _isFavourite, value); }

    /// <summary>The version Enter would play; only the selected row is given one.</summary>
    public string VersionLabel { get => _versionLabel; private set => Set(ref _versionLabel, value); }

    /// <summary>What the disc check found to say about that version, or "".</summary>
    public string Warning { get => _warning; private set => Set(ref _warning, value); }

    /// <summary>The game's still, or null until the art worker has one.</summary>
    public ImageSource? Thumb { get => _thumb; private set => Set(ref _thumb, value); }

    public void Update(LibraryEntry entry, GameMeta meta, bool selected, VersionChoice? version, bool favourite, GameArtImages? art)
    {
        Title = entry.Title;
        var line = new List<string>();
        if (meta.Year is int year) line.Add(year.ToString(CultureInfo.InvariantCulture));
        if (meta.Categories.Count > 0) line.Add(string.Join(", ", meta.Categories));
        Info = string.Join(" · ", line);
        IsSelected = selected;
        IsFavourite = favourite;
        VersionLabel = version?.Label ?? "";
        Warning = version?.Warning ?? "";
        Thumb = art?.Thumb;
    }
}
