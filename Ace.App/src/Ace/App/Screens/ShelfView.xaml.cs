using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Ace.App.Screens;

/// <summary>
/// The shelf: one sleeve per shelf row, placed by hand each frame around the current
/// shelf index, with a disc that slides out of the selected game's sleeve and spins.
///
/// Slides run on a Stopwatch behind a composition-rate tick; the spin alone runs on a
/// slower timer, only while the disc is settled and the window is visible and active.
/// With client-area animation off, everything jumps straight to its end state.
/// </summary>
public partial class CouchView : UserControl
{
    private static readonly double MoveSec = ShelfLayout.MoveTime.TotalSeconds;
    /// <summary>
    /// One full turn per ShelfLayout.TurnTime.
    /// </summary>
    private static readonly double TurnDegreesPerSec = 360.0 / ShelfLayout.TurnTime.TotalSeconds;
    // How long the disc takes to retract before it hands over to another game; also
    // the largest time step one frame may take.
    private const double RetractSec = 0.1;

    private LauncherViewModel? _vm;
    private readonly List<ContentControl> _sleeves = new List<ContentControl>();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _from, _to, _pos;
    /// <summary>
    /// Negative infinity makes the move progress infinite, so no move is live until one starts.
    /// </summary>
    private double _moveStart = double.NegativeInfinity;
    private readonly RotateTransform _discTurn = new RotateTransform();
    private double _discSlide;
    /// <summary>
    /// −1 means no sleeve owns the disc and it is collapsed.
    /// </summary>
    private int _discOwner = -1;
    private string? _turnKey;
    private readonly DispatcherTimer _turnTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
    private double _lastFrame = 0;
    private bool _rendering;
    private bool _rebuildQueued;

    /// <summary>Fires on a confirmed sleeve press, with the pressed row's key — null when
    /// the press landed on the shelf's empty space — and its click count.</summary>
    public event Action<string?, int>? SleeveClicked;
    /// <summary>Fires on a tap of the pane's version prev ‹ / next › control — dir −1, +1.</summary>
    public event Action<int>? VersionStepClicked;
    /// <summary>Fires on a tap of a media-pane chip, with its data-bound name.</summary>
    public event Action<string>? ChipClicked;
    /// <summary>Fires on a tap of a footer hint action, with its id (the element's Tag).</summary>
    public event Action<string>? HintClicked;
    /// <summary>Host for the snap child — the expand panel and the media pane both live here.</summary>
    public ContentControl Snap => SnapHost;

    private static bool Reduced => !SystemParameters.ClientAreaAnimation;

    public CouchView()
    {
        InitializeComponent();
        Disc.Fill = new ImageBrush(MakeDiscFace());
        Disc.RenderTransform = _discTurn;
        _turnTimer.Tick += (_, _) => Step();

        // Coming back into view rewinds everything to parked rest; leaving it stops all
        // motion. Reactivating the window resumes the spin.
        DataContextChanged += OnDataContextChanged;
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Reset();
            else StopMotion();
        };
        Loaded += (_, _) =>
        {
            var w = Window.GetWindow(this);
            if (w != null) w.Activated += (_, _) => Animate();
        };
    }

    // ---------------------------------------------------------------- model wiring

    /// <summary>Lets the disc of the current shelf row spin, then refreshes the view.</summary>
    public void Settle()
    {
        // DiscTarget is −1 whenever _vm is null, so the dereference only runs with a view model.
        _turnKey = DiscTarget >= 0 ? _vm!.Shelf[DiscTarget].Key : null;
        Animate();
    }

    /// <summary>Returns everything to parked rest — sleeves, disc and turn — then shows it.</summary>
    public void Reset()
    {
        _from = _to = _pos = Anchor;
        _moveStart = double.NegativeInfinity;
        _discOwner = -1;
        _discSlide = 0;
        _turnKey = null;
        Animate();
    }

    /// <summary>Raw shelf centre: the view model's shelf index, or −1 without a view model.</summary>
    int Anchor => _vm?.ShelfIndex ?? -1;

    /// <summary>The row the disc belongs to: the shelf index when it points at a game row,
    /// otherwise −1.</summary>
    int DiscTarget { get { var vm = _vm; var i = vm?.ShelfIndex ?? -1; return i >= 0 && i < vm!.Shelf.Count && vm.Shelf[i].IsGame ? i : -1; } }

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null)
        {
            // Detach from the old model so it stops driving this view.
            _vm.Shelf.CollectionChanged -= OnShelfChanged;
            _vm.PropertyChanged -= OnVmChanged;
        }
        _vm = DataContext as LauncherViewModel;
        if (_vm != null)
        {
            _vm.Shelf.CollectionChanged += OnShelfChanged;
            _vm.PropertyChanged += OnVmChanged;
        }
        RebuildSleeves();
    }

    void OnShelfChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Coalesce a burst of shelf edits into a single rebuild.
        if (_rebuildQueued) return;
        _rebuildQueued = true;
        // BeginInvoke runs after the current dispatcher work, so a burst of edits yields one
        // rebuild.
        Dispatcher.BeginInvoke(new Action(() => { _rebuildQueued = false; RebuildSleeves(); }));
    }

    void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // While a rebuild is queued, index changes are ignored; the rebuild's Reset snaps to the
        // current anchor anyway.
        if (e.PropertyName != nameof(LauncherViewModel.ShelfIndex) || _rebuildQueued) return;
        // A moved shelf stops the spin until Settle() names the row again.
        _turnKey = null;
        if (Reduced) { _from = _to = _pos = Anchor; }
        else { _from = _pos; _to = Anchor; _moveStart = Now; }
        Animate();
    }

    void RebuildSleeves()
    {
        // Removes only the sleeves; the Disc stays on the canvas.
        foreach (var s in _sleeves) ShelfCanvas.Children.Remove(s);
        _sleeves.Clear();
        if (_vm != null)
        {
            foreach (var row in _vm.Shelf)
            {
                // Each row is wrapped in a ContentControl that renders it with the sleeve template.
                var wrap = new ContentControl { Content = row, Focusable = false,
                    ContentTemplate = (DataTemplate)Resources["SleeveTemplate"] };
                wrap.MouseLeftButtonDown += OnSleevePressed;
                _sleeves.Add(wrap);
                ShelfCanvas.Children.Add(wrap);
            }
        }
        Reset();
    }

    double Now => _clock.Elapsed.TotalSeconds;

    // ---------------------------------------------------------------- animation

    void Animate()
    {
        // Resetting _lastFrame first gives this step dt ≈ 0 instead of the whole idle gap.
        _lastFrame = Now; Step();
    }

    /// <summary>
    /// One frame: read the clock, advance the shelf move and the disc slide, turn the
    /// disc when it may spin, place everything, and keep the composition-rate tick only
    /// while something still slides; the spin alone runs on the turn timer.
    /// </summary>
    void Step()
    {
        double t = Now;
        // dt is clamped to [0, 0.1] s, so after a stall one frame advances at most 0.1 s.
        double dt = Math.Max(0, Math.Min(RetractSec, t - _lastFrame));
        _lastFrame = t;
        double p = (t - _moveStart) / MoveSec;
        bool moveLive = !Reduced && p < 1;
        _pos = moveLive ? _from + (_to - _from) * ShelfLayout.EaseOut(p) : _to;
        int target = DiscTarget;
        bool slideLive = moveLive;
        if (Reduced) { _discOwner = target; _discSlide = target >= 0 ? 1 : 0; }
        else if (_discOwner != target)
        {
            // A different game is owed: the resident retracts first, to a clean handover.
            _discSlide -= dt / RetractSec;
            // Ownership passes only once the resident is fully in; a target of −1 leaves the disc
            // hidden.
            if (_discSlide <= 0) { _discSlide = 0; _discOwner = target; }
            slideLive = true;
        }
        else if (target >= 0 && _discSlide < 1)
        {
            _discSlide = Math.Min(1, _discSlide + dt / MoveSec);
            slideLive = true;
        }
        // Spin only a fully slid-out disc of the settled row, in a visible, active,
        // non-minimized window. Focus loss freezes the angle where it stands.
        bool spin = !Reduced && target >= 0 && _discSlide >= 1 && _vm!.Shelf[target].Key == _turnKey && IsVisible
            && Window.GetWindow(this) is Window w && w.IsActive && w.WindowState != WindowState.Minimized;
        if (spin)
            _discTurn.Angle = (_discTurn.Angle + dt * TurnDegreesPerSec) % 360;
        Place();
        // The _rendering flag keeps the Rendering handler subscribed at most once.
        if (slideLive && IsVisible) StartRendering(); else StopRendering();
        if (spin && !slideLive)
        {
            // 33 ms is about 30 ticks a second.
            _turnTimer.Start();   // settled, focused, no motion: the real-time loop
        }
        else _turnTimer.Stop();
    }

    void StartRendering()
    {
        if (_rendering) return;
        _rendering = true;
        CompositionTarget.Rendering += OnRender;
    }

    void StopRendering()
    {
        if (!_rendering) return;
        _rendering = false;
        CompositionTarget.Rendering -= OnRender;
    }

    /// <summary>Stops every clock while the view is hidden; Reset() restarts them on return.</summary>
    void StopMotion()
    {
        StopRendering();
        _turnTimer.Stop();
    }

    void OnRender(object? sender, EventArgs e) => Step();

    void Place()
    {
        const double hiddenLeftOf = -257;   // sleeves wholly left of this are hidden
        for (int i = 0; i < _sleeves.Count; i++)
        {
            ShelfRect r = ShelfLayout.Sleeve(i - _pos);
            var el = _sleeves[i];
            el.Width = el.Height = r.Size;
            Canvas.SetLeft(el, r.X);
            Canvas.SetTop(el, r.Y);
            // Owner 3 above disc 2 above others 1: the disc emerges from behind its own sleeve but
            // over neighbours.
            Panel.SetZIndex(el, i == _discOwner ? 3 : 1);
            // Hidden, not Collapsed, keeps off-screen sleeves in layout.
            el.Visibility = r.X + r.Size < hiddenLeftOf || r.X > 1300 ? Visibility.Hidden : Visibility.Visible;
        }
        // The range check keeps the disc collapsed if _discOwner has no sleeve.
        if (_discOwner >= 0 && _discOwner < _sleeves.Count)
        {
            ShelfRect r = ShelfLayout.Disc(ShelfLayout.Sleeve(_discOwner - _pos), ShelfLayout.EaseOut(_discSlide));
            Disc.Width = Disc.Height = r.Size;
            Canvas.SetLeft(Disc, r.X);
            Canvas.SetTop(Disc, r.Y);
            Disc.Visibility = Visibility.Visible;
        }
        else Disc.Visibility = Visibility.Collapsed;
    }

    /// <summary>The disc face: a conical colour gradient with three faint groove rings,
    /// a pale label ring and a dark centre hole, drawn once into a bitmap.</summary>
    static BitmapSource MakeDiscFace()
    {
        // Colour stops clockwise from the top, covering [0, 1].
        var stops = new[] {
            (0.000, (byte)230, (byte)230, (byte)242), (0.125, (byte)159, (byte)216, (byte)255),
            (0.250, (byte)245, (byte)163, (byte)255), (0.375, (byte)255, (byte)243, (byte)163),
            (0.500, (byte)163, (byte)255, (byte)209), (0.625, (byte)230, (byte)230, (byte)242),
            (0.750, (byte)179, (byte)179, (byte)255), (0.875, (byte)255, (byte)179, (byte)217),
            (1.000, (byte)230, (byte)230, (byte)242) };
        const int size = 552;
        // The radius equals the centre, so the disc touches the bitmap edges.
        const double center = 276, R = center;
        var px = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                double dx = x - center, dy = y - center;
                double d = Math.Sqrt(dx * dx + dy * dy) / R;
                if (d > 1) continue;                           // outside the disc: left transparent
                // Angle from straight up, clockwise because y grows downward, mapped into [0, 1);
                // the right edge gives 0.25.
                double ang = (Math.Atan2(dx, -dy) / (2 * Math.PI) + 1) % 1;
                int i = 0;
                while (i < stops.Length - 2 && ang > stops[i + 1].Item1) i++;
                double u = (ang - stops[i].Item1) / (stops[i + 1].Item1 - stops[i].Item1);
                double rr = stops[i].Item2 + (stops[i + 1].Item2 - stops[i].Item2) * u;
                double gg = stops[i].Item3 + (stops[i + 1].Item3 - stops[i].Item3) * u;
                double bb = stops[i].Item4 + (stops[i + 1].Item4 - stops[i].Item4) * u;

                // Centre: a dark hole inside a pale label ring.
                if (d < 0.18)
                {
                    (rr, gg, bb) = d < 0.14 ? (13.0, 6.0, 24.0) : (201.0, 201.0, 214.0);
                }
                // Grooves: three evenly spaced, slightly darker rings.
                else if (Math.Abs(d - 0.90) < 0.004 || Math.Abs(d - 0.72) < 0.004 || Math.Abs(d - 0.54) < 0.004)
                {
                    rr *= 0.9; gg *= 0.9; bb *= 0.9;
                }

                int o = (y * size + x) * 4;
                // Bgra32 stores blue first.
                px[o + 0] = (byte)bb;  px[o + 1] = (byte)gg;  px[o + 2] = (byte)rr;  px[o + 3] = 255;
            }
        }
        // Stride is four bytes per pixel times the width.
        var face = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, px, size * 4);
        face.Freeze();
        return face;
    }

    void OnSleevePressed(object sender, MouseButtonEventArgs e)
    {
        // Handled, so the press does not bubble to the grid's OnSpacePressed and report a null key
        // as well.
        e.Handled = true;
        // Rows without a SleeveViewModel raise nothing, but the press is still handled.
        if ((sender as FrameworkElement)?.DataContext != null)
            if ((sender as ContentControl)?.Content is SleeveViewModel sv) SleeveClicked?.Invoke(sv.Key, e.ClickCount);
    }

    /// <summary>A press on the shelf's empty space: reported with no key, the click count
    /// riding along.</summary>
    void OnSpacePressed(object sender, MouseButtonEventArgs e) => SleeveClicked?.Invoke(null, e.ClickCount);

    /// <summary>Media-pane chip: carry the chip's data-bound Name back to the handler.
    /// Marked handled so the press goes no further.</summary>
    void OnChipPressed(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is ChipViewModel c) ChipClicked?.Invoke(c.Name);
    }

    /// <summary>Media-pane version ‹ / › control: hand the direction back.
    /// Marked handled so the press goes no further.</summary>
    void OnVersionPrevPressed(object sender, MouseButtonEventArgs e) { e.Handled = true; VersionStepClicked?.Invoke(-1); }
    void OnVersionNextPressed(object sender, MouseButtonEventArgs e) { e.Handled = true; VersionStepClicked?.Invoke(1); }

    /// <summary>Footer hint action: hand its id back.
    /// Marked handled so the press goes no further.</summary>
    void OnHintPressed(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.Tag is string hint) HintClicked?.Invoke(hint);
    }

}
