using System.Diagnostics;
using System.Globalization;
using System.IO;
using RennoRex.App.Input;
using RennoRex.Platform;

namespace RennoRex.App.Graphics;

/// <summary>Draws <see cref="PauseMenu"/> into the overlay top screen: a translucent full-screen
/// darken (the game shows through, just dimmed) with a glowing panel — title, a highlight block
/// on the selected entry and each entry's label, with a hint line beneath.</summary>
/// <remarks>
/// Redrawn only when the menu version, the fade progress or the screen size changes.
/// </remarks>
public sealed class MenuLayer
{
    /// <summary>How long the menu takes to fade in, in seconds.</summary>
    public const double FadeSeconds = 0.18;

    readonly PauseMenu _menu;
    readonly string? _ttfDir;
    readonly string? _sdlDir;
    readonly string? _uiFont;
    IOverlayCanvas? _canvas;
    int _drawnW, _drawnH;
    bool _shown;
    long _openedAt;      // stopwatch instant the menu opened, to time the fade-in
    IMenuText? _text;
    int _textHeight;     // the size the current text renderer was built for
    string? _noticeTitle;
    string? _noticeLine;
    int _noticeVersion;
    bool _noticeShown;

    public MenuLayer(PauseMenu menu, string? ttfDirectory = null, string? sdlDirectory = null,
        string? uiFont = null)
    {
        _menu = menu;
        _ttfDir = ttfDirectory;
        _sdlDir = sdlDirectory;
        _uiFont = uiFont;
    }

    /// <summary>Which renderer drew the text, once a menu has been shown — the TrueType note when
    /// SDL_ttf drew it, otherwise the reason the built-in pixel font was used instead.</summary>
    public string? FontNote { get; private set; }

    /// <summary>
    /// -1 marks the canvas as stale, so the next Sync redraws whatever the menu version is.
    /// </summary>
    int _drawnVersion = -1;
    double _progress = 1;   // 0 just opened … 1 fully shown (only matters while fading)
    int _drawnNoticeVersion = -1;

    /// <summary>Shows a title card, with an optional line, on the overlay while the menu is closed.
    /// Passing a null title clears it.</summary>
    public void SetNotice(string? title, string? line = null)
    {
        // Only a real change bumps the version, so repeating the same notice every frame causes no
        // redraws.
        if (title == _noticeTitle && line == _noticeLine) return;
        _noticeTitle = title;
        _noticeLine = line;
        _noticeVersion++;
    }

    /// <returns>True when the overlay changed and needs a Render().</returns>
    public bool Sync(IDisplay display)
    {
        // While the menu is closed, a notice takes priority. Otherwise the top layer is hidden
        // once and true is returned only on that change.
        if (!_menu.IsOpen)
        {
            if (_noticeTitle is not null)
                return SyncNotice(display);

            if (_noticeShown) { _noticeShown = false; display.TopVisible = false; return true; }
            if (!_shown) return false;

            _shown = false;
            display.TopVisible = false;
            return true;
        }

        var (w, h) = display.RenderSize;
        // Screens under 64 px are not drawn. Returning false leaves visibility and the fade state
        // as they were.
        if (w < 64 || h < 64) return false;

        // The menu is about to overwrite the canvas, so the notice must be redrawn if it comes
        // back.
        if (_noticeShown) { _noticeShown = false; _drawnNoticeVersion = -1; }

        bool dirty = !_shown;    // just shown → fade in from nothing
        // Opening restarts the fade from zero and forces a full render.
        if (!_shown) { _openedAt = Stopwatch.GetTimestamp(); _progress = 0; _drawnVersion = -1; }

        // Elapsed ticks become seconds and then a fraction of FadeSeconds: 90 ms gives 0.5. The
        // value is capped at 1, so once faded in, progress stops changing and stops forcing
        // redraws.
        double t = Math.Min(1.0, (Stopwatch.GetTimestamp() - _openedAt) / (double)Stopwatch.Frequency / FadeSeconds);
        // During the fade, t differs on every Sync, so each call redraws the menu.
        if (t != _progress) { _progress = t; _drawnVersion = -1; }

        // The canvas is rebuilt when the display has no top layer or the render size changed.
        // Anything drawn before is then lost.
        if (_canvas is null || display.Top is null || _drawnW != w || _drawnH != h)
        {
            _canvas = display.SetTopSize(w, h);
            _drawnW = w; _drawnH = h;
            _drawnVersion = -1;
            dirty = true;
        }

        if (_drawnVersion != _menu.Version)
        {
            Render(_canvas, _menu, TextFor(h), _progress);
            _drawnVersion = _menu.Version;
            dirty = true;
        }

        display.TopVisible = true;
        _shown = true;
        return dirty;
    }

    bool SyncNotice(IDisplay display)
    {
        var (w, h) = display.RenderSize;
        if (w < 64 || h < 64) return false;

        bool dirty = false;
        // Leaving the menu clears _shown, so reopening it replays the fade. The notice is marked
        // stale because the menu overwrote the canvas.
        if (_shown) { _shown = false; _drawnNoticeVersion = -1; }

        if (_canvas is null || display.Top is null || _drawnW != w || _drawnH != h)
        {
            _canvas = display.SetTopSize(w, h);
            _drawnW = w; _drawnH = h;
            _drawnNoticeVersion = -1;
            // A new canvas is blank for both the notice and the menu.
            _drawnVersion = -1;
        }

        if (_drawnNoticeVersion != _noticeVersion)
        {
            // _noticeTitle is non-null here, because Sync only calls this after checking it.
            RenderNotice(_canvas, _noticeTitle!, _noticeLine, TextFor(h));
            _drawnNoticeVersion = _noticeVersion;
            // The notice overwrote the canvas, so the menu must redraw if it reopens.
            _drawnVersion = -1;
            dirty = true;
        }

        if (!_noticeShown)
        {
            display.TopVisible = true;
            _noticeShown = true;
            dirty = true;
        }
        return dirty;
    }

    /// <summary>Draws the same panel as the in-game menu, but with a title and an optional line
    /// instead of menu entries, over an opaque backdrop.</summary>
    public static void RenderNotice(IOverlayCanvas canvas, string title, string? line, IMenuText text)
    {
        var c = MenuColors.Cyan;

        int w = canvas.Width, h = canvas.Height;
        canvas.Clear(new Rgba(0, 0, 0, 0));
        float u = (float)Unit(h);

        var bg = MenuColors.Backdrop;
        // Unlike the menu's 185-alpha darken, this backdrop is opaque, so the game is fully hidden
        // behind a notice.
        canvas.FillRect(0, 0, w, h, new Rgba(bg.R, bg.G, bg.B, 255), DrawMode.Over);

        var (tw, th) = text.Measure(title, MenuTextKind.Title);
        var (lw, lh) = line is null ? (0, 0) : text.Measure(line, MenuTextKind.Hint);
        float margin = 34 * u, gap = line is null ? 0 : 18 * u;
        // Widest text plus margins, at least 470 units, capped to the screen width minus 12 px per
        // side.
        float panelW = MathF.Min(Math.Max(Math.Max(tw, lw) + 2 * margin, 470 * u), w - 24);
        float panelH = margin + th + gap + lh + margin;
        float px = (w - panelW) / 2, py = (h - panelH) / 2;
        float rad = 22 * u;

        // The drop shadow is offset 14 units down.
        MenuPaint.Halo(canvas, px, py + 14 * u, panelW, panelH, rad, 46 * u, new Rgba(0, 0, 0, 255), 0.62f);
        MenuPaint.FillRoundRect(canvas, px, py, panelW, panelH, rad, MenuColors.Panel, 0.97f);
        MenuPaint.StrokeRoundRect(canvas, px, py, panelW, panelH, rad, MathF.Max(1.2f, 2 * u), MenuColors.PanelEdge, 0.85f);

        int tx = (int)(px + (panelW - tw) / 2), ty = (int)(py + margin);
        // The glow goes down before the white text so the text sits on top of it.
        text.DrawGlow(canvas, title, MenuTextKind.Title, tx, ty, c, 0.75f, Math.Max(2, (int)(7 * u)));
        text.Draw(canvas, title, MenuTextKind.Title, tx, ty, new Rgba(255, 255, 255, 255), 1f);
        if (line is not null)
            text.Draw(canvas, line, MenuTextKind.Hint, (int)(px + (panelW - lw) / 2),
                (int)(py + margin + th + gap), MenuColors.Text, 1f);
    }

    IMenuText TextFor(int height)
    {
        // One renderer is kept per screen height. A new height disposes the old renderer when it
        // is disposable.
        if (_text is not null && _textHeight == height) return _text;
        (_text as IDisposable)?.Dispose();
        _textHeight = height;

        _text = TryTrueType(height, out string note) ?? new BlockMenuText(height);
        FontNote = _text is BlockMenuText ? "built-in pixel font (" + note + ")" : note;
        return _text;
    }

    /// <summary>The UI font through SDL_ttf at point sizes scaled to the screen; null, with the
    /// reason in <paramref name="note"/>, when it cannot be used.</summary>
    IMenuText? TryTrueType(int height, out string note)
    {
        note = "no font";
        var picked = MenuFonts.Find(_uiFont);
        if (picked is null)
        {
            note = string.IsNullOrWhiteSpace(_uiFont)
                ? "no TrueType font found" : "font file not found: " + _uiFont;
            return null;
        }
        if (!SdlTtf.TryInit(_ttfDir, _sdlDir))
        {
            note = "SDL3_ttf is not available: " + SdlTtf.InitError;
            return null;
        }

        // Point sizes scale with the screen height, relative to 720 px.
        double u = Unit(height);
        // Point sizes at 720 px are 46/30/17, and 69/45/25.5 at 1080 px. The floors of 10/9/8 keep
        // tiny screens legible.
        var title = SdlTtf.Open(picked.Value.Bold, Math.Max(10, 46 * u), out string e1);
        var item  = SdlTtf.Open(picked.Value.Bold, Math.Max(9, 30 * u),  out string e2);
        var hint  = SdlTtf.Open(picked.Value.Medium ?? picked.Value.Bold, Math.Max(8, 17 * u),  out string e3);
        if (title is null || item is null || hint is null)
        {
            // A partial open disposes the faces that did open before giving up.
            title?.Dispose(); item?.Dispose(); hint?.Dispose();
            note = "could not open " + picked.Value.Bold + ": " + e1 + e2 + e3;
            return null;
        }

        note = Path.GetFileName(picked.Value.Bold);
        return new TtfMenuText(title, item, hint);
    }

    /// <summary>
    /// One layout unit per 720 px of height, clamped: 216 px or less gives 0.3, and 2160 px or more
    /// gives 3.
    /// </summary>
    static double Unit(int height) => Math.Clamp(height / 720.0, 0.3, 3);

    /// <summary>Draws the menu fully shown, with the built-in pixel font.</summary>
    public static void Render(IOverlayCanvas canvas, PauseMenu menu)
        => Render(canvas, menu, new BlockMenuText(canvas.Height), 1);

    /// <param name="progress">0 just opened … 1 fully shown; eases the panel up into place and
    /// scales its alpha, so opening the menu reads as a short fade.</param>
    public static void Render(IOverlayCanvas canvas, PauseMenu menu, IMenuText text, double progress)
    {
        var neonCyan = MenuColors.Cyan;

        int w = canvas.Width, h = canvas.Height;
        canvas.Clear(new Rgba(0, 0, 0, 0));

        float p = (float)Math.Clamp(progress, 0, 1);
        // Cubic ease-out: p 0.5 gives 0.875, so most of the fade happens early.
        float ease = 1 - (1 - p) * (1 - p) * (1 - p);   // ease-out

        // Darken across the whole frame so the game recedes behind the menu.
        var bg = MenuColors.Backdrop;
        canvas.FillRect(0, 0, w, h, new Rgba(bg.R, bg.G, bg.B, (byte)(185 * ease)), DrawMode.Over);

        // Unit() scales every layout measure with the screen height.
        float g = (float)Unit(h);
        var items = menu.Labels;
        string title = menu.Title;
        var (titleW, titleH) = text.Measure(title, MenuTextKind.Title);
        // Labels must hold at least one entry, since Max and items[0] throw on an empty list.
        int labelMax = items.Max(i => text.Measure(i, MenuTextKind.Item).Width);
        int rowH = text.Measure(items[0], MenuTextKind.Item).Height;
        // A row is at least 52 units tall, even when the font is short.
        float pad = 34 * g, rowHeight = MathF.Max(rowH + 16 * g, 52 * g);   // row height incl. highlight
        float gapRow = 10 * g, barMax = 26 * g;

        // The hint falls back to a short form when the full one does not fit the panel.
        bool rich = menu.SelectedKind is MenuItemKind.Choice or MenuItemKind.Slider
            or MenuItemKind.Rebind or MenuItemKind.ResetBinding;
        string hint = rich ? "Up / Down  Move      Left / Right  Change      B / Esc  Back" : "Up / Down  Move      A / Enter  Select      B / Esc  Back";
        string hintShort = rich ? "Left / Right Change    B Back" : "A Select    B Back";
        float panelW = MathF.Max(MathF.Max(labelMax + 2 * barMax + 80 * g, titleW + 2 * pad), 470 * g);
        if (text.Measure(hint, MenuTextKind.Hint).Width + 2 * pad > panelW) hint = hintShort;
        // Keeps a 12 px margin on each side of the screen.
        panelW = MathF.Min(panelW, w - 24);
        var (hintW, hintH) = text.Measure(hint, MenuTextKind.Hint);
        float titleBarGap = 16 * g;
        string note = menu.Note;
        var (noteW, noteH) = note.Length > 0 ? text.Measure(note, MenuTextKind.Hint) : (0, 0);
        float noteSpace = note.Length > 0 ? noteH + 10 * g : 0;
        // Everything in the panel except the rows: top padding, title, divider and its gaps, hint
        // with bottom margin, and the note line.
        float basePad = pad + titleH + titleBarGap + 2 * g + 22 * g + 26 * g + hintH + 22 * g + noteSpace;

        // Vertical viewport: when the entries do not all fit, list a window of rows centred on the
        // selection. At least three rows are shown.
        int selected = menu.Selected;
        float avail = h * 0.88f - basePad;
        // n rows need n·rowHeight + (n−1)·gapRow ≤ avail. With avail 400, rowHeight 52 and gapRow 10,
        // (410)/62 gives 6. Three rows are kept even if the panel then overflows.
        int fit = Math.Max(3, (int)((avail + gapRow) / (rowHeight + gapRow)));
        int vis = Math.Min(items.Count, fit);
        // Centres the selection, then clamps the window inside the list. With 10 items, vis 5 and
        // selected 9, first is 5.
        int first = vis >= items.Count ? 0 : Math.Clamp(selected - vis / 2, 0, items.Count - vis);

        float panelH = basePad + vis * rowHeight + (vis - 1) * gapRow;
        float px = (w - panelW) / 2f;
        float slide = (1 - ease) * 22 * g;     // rises into place as it fades in
        // The panel sits h/14 above centre but never closer than 10 units to the top. The slide
        // adds up to 22 units during the fade.
        float py = Math.Max(10 * g, (h - panelH) / 2f - h / 14f) + slide;
        float radius = 22 * g;

        // Drop shadow, cyan glow, panel fill and edge.
        MenuPaint.Halo(canvas, px, py + 14 * g, panelW, panelH, radius, 46 * g, new Rgba(0, 0, 0, 255), 0.62f * ease);
        MenuPaint.Halo(canvas, px, py, panelW, panelH, radius, 26 * g, neonCyan, 0.16f * ease);
        MenuPaint.FillRoundRect(canvas, px, py, panelW, panelH, radius, MenuColors.Panel, 0.97f * ease);
        MenuPaint.StrokeRoundRect(canvas, px, py, panelW, panelH, radius, MathF.Max(1.2f, 2 * g), MenuColors.PanelEdge, 0.85f * ease);

        // ── title ──
        int tx = (int)(px + (panelW - titleW) / 2), ty = (int)(py + pad);
        text.DrawGlow(canvas, title, MenuTextKind.Title, tx, ty, neonCyan, 0.75f * ease, Math.Max(2, (int)(7 * g)));
        text.Draw(canvas, title, MenuTextKind.Title, tx, ty, new Rgba(255, 255, 255, 255), ease);

        float divY = py + pad + titleH + titleBarGap;
        MenuPaint.FillRoundRect(canvas, px + pad, divY, panelW - 2 * pad, MathF.Max(2, 2.5f * g), MathF.Max(1, g),
            MenuColors.Magenta, neonCyan, 0.9f * ease);

        // ── items ── the selected entry gets a gradient bar, the others an outline.
        float fy = divY + 2 * g + 22 * g;
        float curY = fy;
        for (int row = first; row < first + vis; row++)
        {
            bool on = row == selected;
            // The radius is capped at half the row height so the row ends stay round.
            float rx = px + 26 * g, rw = panelW - 2 * 26 * g, rad = Math.Min(14 * g, rowHeight / 2);
            var (labelW, labelH) = text.Measure(items[row], MenuTextKind.Item);
            int labelX = (int)(px + (panelW - labelW) / 2), labelY = (int)(curY + (rowHeight - labelH) / 2);

            if (on)
            {
                MenuPaint.Halo(canvas, rx, curY, rw, rowHeight, rad, 22 * g, MenuColors.Magenta, 0.6f * ease);
                MenuPaint.FillRoundRect(canvas, rx, curY, rw, rowHeight, rad, MenuColors.Magenta, neonCyan, ease);
                text.Draw(canvas, items[row], MenuTextKind.Item, labelX, labelY, MenuColors.BarText, ease);
            }
            else
            {
                MenuPaint.StrokeRoundRect(canvas, rx, curY, rw, rowHeight, rad, MathF.Max(1, 1.2f * g), MenuColors.Dim, 0.35f * ease);
                text.Draw(canvas, items[row], MenuTextKind.Item, labelX, labelY, MenuColors.Text, ease);
            }
            curY += rowHeight + gapRow;
        }

        float contentBottom = fy + vis * rowHeight + (vis - 1) * gapRow;
        if (note.Length > 0)
            text.Draw(canvas, note, MenuTextKind.Hint, (int)(px + (panelW - noteW) / 2),
                (int)(contentBottom + 12 * g), neonCyan, ease);
        // The hint is anchored to the panel bottom, not to the last row.
        text.Draw(canvas, hint, MenuTextKind.Hint, (int)(px + (panelW - hintW) / 2),
            (int)(py + panelH - 22 * g - hintH), MenuColors.Dim, ease);
    }

    public void SaveShot(string directory, int index, double elapsed)
    {
        // Only a shown menu is saved. A notice alone is not.
        if (_canvas is null || !_shown) return;

        int w = _canvas.Width, h = _canvas.Height;
        Span<byte> s = _canvas.Pixels;
        var rgb = new byte[w * h * 3];

        // The backdrop is partly transparent (the game is meant to show through); a PNG
        // viewer shows what each pixel's own alpha says, so composite it over a dark colour first.
        for (int i = 0; i < w * h; i++)
        {
            int a = s[i * 4 + 3];
            for (int k = 0; k < 3; k++)
                rgb[i * 3 + k] = (byte)((s[i * 4 + k] * a + (k == 2 ? 70 : 40) * (255 - a) + 127) / 255);
        }

        Directory.CreateDirectory(directory);
        // Invariant culture keeps '.' as the decimal point: index 3 and elapsed 12.34 give
        // menu_003_012.3s.png.
        string file = Path.Combine(directory, string.Create(CultureInfo.InvariantCulture, $"menu_{index:000}_{elapsed:000.0}s.png"));
        File.WriteAllBytes(file, PngEncoder.Encode(w, h, rgb, 3));
    }
}
