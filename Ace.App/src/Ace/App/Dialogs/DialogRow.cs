using System.Windows.Media;
using Ace.App.Screens;

namespace Ace.App.Dialogs;

/// <summary>
/// One line on a dialog screen, and the shape every option uses.
/// </summary>
public sealed class DialogRow : ViewModelBase
{
    /// <summary>
    /// When null, Value shows as "".
    /// </summary>
    private readonly Func<string>? _read;

    /// <summary>
    /// Every part but the label is optional. A part left null means the row ignores that input.
    /// </summary>
    public DialogRow(string label, string? help = null,
        Func<string>? value = null, Action? activate = null, Action<int>? adjust = null,
        Func<string, string?>? edit = null, Func<string>? editText = null)
    {
        Label = label;
        Help = help ?? "";
        _read = value;
        Activate = activate;
        Adjust = adjust;
        Edit = edit;
        EditText = editText;
        // Filled now, so the first binding shows the value. PictureSource is set after this runs.
        Refresh();
    }

    public string Label { get; }
    public string Help { get; }

    /// <summary>
    /// Selectable at all. Headings and notes are lines on the page, not
    /// things you act on.
    /// </summary>
    public bool Selectable => !IsHeading && !IsNote;
    public bool IsHeading { get; init; }
    public bool IsNote { get; init; }

    private string _value = "";
    /// <summary>
    /// What the row shows on the right — computed by the row's own getter.
    /// </summary>
    public string Value
    {
        get => _value;
        // Set returns whether the value changed, which the IsFocused setter relies on.
        private set => Set(ref _value, value);
    }

    private bool _isFocused;
    public bool IsFocused
    {
        get => _isFocused;
        set
        {
            if (Set(ref _isFocused, value))
            {
                // ShowHelp depends on IsFocused, so its binding must hear about the change too.
                Raise(nameof(ShowHelp));
            }
        }
    }
    /// <summary>
    /// The inline explanation, only on the focused row and only when there is
    /// one to give.
    /// </summary>
    public bool ShowHelp => IsFocused && Help.Length > 0;

    /// <summary>
    /// Enter on the row. A null here means there is nothing to activate.
    /// </summary>
    public Action? Activate { get; }

    /// <summary>
    /// Left/right on the row: steps its value one way or the other.
    /// </summary>
    public Action<int>? Adjust { get; }

    /// <summary>
    /// A text row: Enter turns into an edit box, prefilled from
    /// <see cref="EditText"/>, and Enter again commits. The result is the
    /// problem with the text, or null when it was taken.
    /// </summary>
    public Func<string, string?>? Edit { get; }
    /// <summary>
    /// When null, the edit box opens empty.
    /// </summary>
    public Func<string>? EditText { get; }

    private Func<ImageSource?>? _picture;
    private ImageSource? _pictureNow;

    /// <summary>
    /// Where the row's picture comes from. Read again on every
    /// <see cref="Refresh"/>.
    /// </summary>
    public Func<ImageSource?>? PictureSource
    {
        get => _picture;
        // init so the picture is live in the first Show, not one Refresh late.
        init { _picture = value; Picture = value?.Invoke(); }
    }

    /// <summary>
    /// A picture shown beside the row's text. Optional.
    /// </summary>
    public ImageSource? Picture { get => _pictureNow; private set { if (Set(ref _pictureNow, value)) Raise(nameof(HasPicture)); } }
    /// <summary>
    /// Raised from Picture's setter whenever the picture changes.
    /// </summary>
    public bool HasPicture => Picture is not null;

    /// <summary>
    /// Re-reads the value and the picture; either can change under the same line.
    /// </summary>
    public void Refresh()
    {
        Value = _read?.Invoke() ?? "";
        // Without a source, the current picture stays as it is.
        if (_picture is not null)
        {
            Picture = _picture();
        }
    }

    /// <summary>
    /// A line that only exists to be read — a column header, say. Never move
    /// onto it, never choose it.
    /// </summary>
    public static DialogRow Heading(string text) => new(text) { IsHeading = true };

    /// <summary>
    /// A line too long to be a label — explanatory detail, not a choice.
    /// </summary>
    public static DialogRow Note(string text) => new(text) { IsNote = true };
}

/// <summary>
/// A screen of the floating UI: a title, some rows, what the keys do.
/// </summary>
/// <remarks>
/// The rows are a function rather than a list, so a screen whose content
/// changes re-reads its rows rather than patching them.
/// </remarks>
public sealed record DialogPage(string Title, Func<IReadOnlyList<DialogRow>> Rows,
    string Hint = "Ⓑ / Esc back · Ⓐ / Enter choose · ◀ ▶ change");
