using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ace.App.Sound;

namespace Ace.App.Dialogs;

/// <summary>
/// The floating UI that carries every menu in this program: a stack of
/// pages, one list behaviour, one help line and one set of sounds.
/// </summary>
/// <remarks>
/// Keys arrive through <see cref="HandleKey"/> rather than WPF's own key
/// events, so keyboard and pads drive it the same way; only the edit box
/// takes keys directly.
/// </remarks>
public partial class DialogView : UserControl
{
    /// <summary>
    /// Optional: when null, the menu is silent.
    /// </summary>
    public Ace.App.Sound.UiSounds? Sounds { get; set; }

    /// <summary>
    /// The top of the stack is the page on screen.
    /// </summary>
    private readonly Stack<DialogPage> _pages = [];
    /// <summary>
    /// The rows from the last Show. Refresh updates these same objects and never re-reads the page.
    /// </summary>
    private IReadOnlyList<DialogRow> _rows = [];
    /// <summary>
    /// An index into _rows. It stays 0 on an empty page.
    /// </summary>
    private int _focus;

    public DialogView()
    {
        InitializeComponent();
        Visibility = Visibility.Collapsed;
    }

    public bool IsOpen => _pages.Count > 0;
    public bool IsEditing => _editing is not null;
    public event Action? Closed;

    public void Open(DialogPage page)
    {
        // Open replaces the whole stack; Push keeps it.
        _pages.Clear();
        Push(page);
    }

    public void Push(DialogPage page)
    {
        _pages.Push(page);
        Visibility = Visibility.Visible;
        Show(0);
    }

    /// <summary>
    /// Back to the page underneath, or shut the floating UI if there isn't one.
    /// </summary>
    public void Pop()
    {
        // An open edit box is closed first, so it never carries over to another page.
        EndEdit();
        if (_pages.Count > 0)
        {
            _pages.Pop();
        }
        if (_pages.Count > 0)
        {
            // The page underneath opens at its first choice, not where it was left.
            Show(0);
            return;
        }
        Visibility = Visibility.Collapsed;
        Closed?.Invoke();
    }

    public void CloseAll()
    {
        EndEdit();
        _pages.Clear();
        Visibility = Visibility.Collapsed;
        Closed?.Invoke();
    }

    /// <summary>
    /// The current page's rows were recomputed from under it.
    /// </summary>
    public void Reload() => Show(_focus);

    /// <summary>
    /// Identity, not equality: DialogPage is a record, so Equals would match any page with the same
    /// members.
    /// </summary>
    public void ReloadIf(DialogPage page)
    {
        if (_pages.Count > 0 && ReferenceEquals(_pages.Peek(), page))
        {
            Show(_focus);
        }
    }

    private void Show(int focus)
    {
        // Needs at least one page on the stack, because Peek throws on an empty one.
        var page = _pages.Peek();
        TitleText.Text = page.Title;
        HintText.Text = page.Hint;
        _rows = page.Rows();
        RowsList.ItemsSource = _rows;
        // Back to the width the window wants rather than the one the last page
        // ended at: a picture row can report its width only once its image has
        // loaded, and left at that figure the window would keep it while the
        // page changes around it.
        Panel.Width = double.NaN;
        Panel.UpdateLayout();
        if (Panel.ActualWidth > 0)
        {
            Panel.Width = Panel.ActualWidth;
        }

        // Starting point: the caller's row if it is a choice, else the first choice.
        // A page can open on a heading.
        var selectable = _rows.Where(r => r.Selectable).ToList();
        // Clamped into range. Focus 7 on 5 rows becomes 4. With no rows, Min gives -1 and Max
        // gives 0.
        _focus = Math.Max(0, Math.Min(_rows.Count - 1, focus));
        // With no selectable rows this is skipped, so _rows[0] is never read on an empty page.
        if (selectable.Count > 0 && !_rows[_focus].Selectable)
        {
            _focus = IndexOf(selectable[0]);
        }
        SetFocus(_focus);
    }

    private int IndexOf(DialogRow row)
    {
        for (var i = 0; i < _rows.Count; i++)
        {
            if (ReferenceEquals(_rows[i], row))
            {
                return i;
            }
        }
        // A row not found here falls back to the first line.
        return 0;
    }

    private void SetFocus(int index)
    {
        for (var i = 0; i < _rows.Count; i++)
        {
            // An index on a heading or note highlights nothing.
            _rows[i].IsFocused = i == index && _rows[i].Selectable;
        }
        _focus = index;
        // Deferred to Loaded priority, so the item containers exist after ItemsSource has just
        // changed.
        Dispatcher.BeginInvoke(() =>
        {
            // Checked again, because the rows may have been replaced before this runs.
            if (index < _rows.Count && RowsList.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement fe)
            {
                fe.BringIntoView();
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// A key for the open menu. Not while an edit box is open: the box takes
    /// its keys itself, so this returns false and leaves them to it.
    /// </summary>
    public bool HandleKey(Key key)
    {
        if (IsEditing)
        {
            return false;
        }

        switch (key)
        {
            case Key.Up: Move(-1); return true;
            case Key.Down: Move(1); return true;
            case Key.Left: Change(-1); return true;
            case Key.Right: Change(1); return true;
            case Key.Enter: Choose(); return true;
            // The sound plays before Pop, which may close the menu and raise Closed.
            case Key.Escape: Sounds?.Play(UiSound.Back); Pop(); return true;
            // Keys belong to the menu: whatever else is bound to them must
            // not happen while a menu is open.
            default: return true;
        }
    }

    private void Move(int delta)
    {
        // Skips headings and notes and stops at either end without wrapping. Nothing moves and no
        // sound plays when no choice lies that way.
        for (var i = _focus + delta; i >= 0 && i < _rows.Count; i += delta)
        {
            if (_rows[i].Selectable)
            {
                Sounds?.Play(UiSound.Move);
                SetFocus(i);
                return;
            }
        }
    }

    private void Change(int delta)
    {
        if (_focus >= _rows.Count || _rows[_focus].Adjust is not { } adjust)
        {
            return;
        }

        // Every row is refreshed because one step can change what other rows show.
        adjust(delta);
        Sounds?.Play(UiSound.Move);
        foreach (var row in _rows)
        {
            row.Refresh();
        }
    }

    private void Choose()
    {
        if (_focus >= _rows.Count)
        {
            return;
        }

        var row = _rows[_focus];
        // Edit takes precedence: a row with both Edit and Activate opens the edit box.
        if (row.Edit is not null)
        {
            BeginEdit(row);
            return;
        }

        if (row.Activate is not { } activate)
        {
            return;
        }

        Sounds?.Play(UiSound.Select);
        activate();
        foreach (var r in _rows)
        {
            r.Refresh();
        }
    }

    private DialogRow? _editing;

    private void BeginEdit(DialogRow row)
    {
        // Once set, HandleKey returns false and leaves keys to the box.
        _editing = row;
        EditBox.Text = row.EditText?.Invoke() ?? "";
        EditProblem.Text = "";
        EditArea.Visibility = Visibility.Visible;
        EditBox.Focus();
        EditBox.SelectAll();
    }

    private void EndEdit()
    {
        _editing = null;
        EditArea.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Handled explicitly rather than left to TextBox defaults, because Enter
    /// and Escape here mean commit and cancel.
    /// </summary>
    private void OnEditKey(object sender, KeyEventArgs e)
    {
        if (_editing is null)
        {
            return;
        }

        // Escape drops the typed text and changes nothing.
        if (e.Key == Key.Escape)
        {
            EndEdit();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // _editing is only set through Choose, which calls BeginEdit only when Edit is
            // present.
            var problem = _editing.Edit!(EditBox.Text);
            e.Handled = true;
            if (problem is null)
            {
                EndEdit();
                foreach (var row in _rows)
                {
                    row.Refresh();
                }
            }
            else
            {
                // The box stays open with the text, so it can be corrected and tried again.
                EditProblem.Text = problem;
            }
        }
    }

    // ── mouse ─────────────────────────────────────────────────────────────
    //
    // Focus follows the pointer (entering a row selects it) and a click is
    // Ⓐ/Enter — the same two things the keys do, routed through the same
    // SetFocus/Choose.

    private void OnRowClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Headings and notes ignore clicks.
        if ((sender as FrameworkElement)?.DataContext is not DialogRow row || !row.Selectable || IsEditing)
        {
            return;
        }
        // The handler sits on the row template's Border, so the row is its
        // DataContext.
        SetFocus(IndexOf(row));
        Choose();
    }

    private void OnRowEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Hovering only moves focus, and not while an edit box is open.
        if ((sender as FrameworkElement)?.DataContext is DialogRow row && row.Selectable && !IsEditing)
        {
            SetFocus(IndexOf(row));
        }
    }
}
