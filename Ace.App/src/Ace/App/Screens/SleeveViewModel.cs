using System.Globalization;
using System.Windows.Media;
using Ace.App.Art;
using Ace.Core.Library;

namespace Ace.App.Screens;

/// <summary>
/// One sleeve on the couch shelf: a game, or the Unsupported tile that always comes last.
/// Kept per key and updated in place, like the list's rows.
/// </summary>
public sealed class SleeveViewModel : ViewModelBase
{
    private string _title = "";
    private bool _isSelected;
    private bool _isFavourite;
    private ImageSource? _picture;

    public SleeveViewModel(string key) => Key = key;

    /// <summary>The game's id, or "*unsupported*" for the Unsupported tile.</summary>
    public string Key { get; }

    /// <summary>False for the Unsupported tile: it has no disc to slide out.</summary>
    public bool IsGame { get; private set; }

    public string Title { get => _title; private set => Set(ref _title, value); }
    public bool IsSelected { get => _isSelected; private set => Set(ref _isSelected, value); }
    public bool IsFavourite { get => _isFavourite; private set => Set(ref _isFavourite, value); }

    /// <summary>The sleeve's face: the cover, else the flyer, else nothing and the title shows.</summary>
    public ImageSource? Picture { get => _picture; private set { if (Set(ref _picture, value)) Raise(nameof(HasPicture)); } }
    public bool HasPicture => Picture is not null;

    public void Update(LibraryEntry entry, bool selected, bool favourite, GameArtImages? art)
    {
        IsGame = true;
        Title = entry.Title;
        IsSelected = selected;
        IsFavourite = favourite;
        Picture = art?.Cover ?? art?.Flyer;
    }

    public void UpdateUnsupported(int count, bool focused)
    {
        IsGame = false;
        Title = $"Coming Soon ({count.ToString(CultureInfo.InvariantCulture)})";
        IsSelected = focused;
        IsFavourite = false;
        Picture = null;
    }
}
