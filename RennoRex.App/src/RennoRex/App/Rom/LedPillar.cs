using System.Collections.Generic;
using RennoRex.Boards.Lair;
using RennoRex.Platform;

namespace RennoRex.App.Rom;

// Seven‑segment display of the cabinet: credits, both players' scores and
// their lives, drawn either as pillars in the side margins or as a strip.

public readonly record struct DigitCell(int Latch, int X, int Y, int Width, int Height, int Thickness);
public readonly record struct LabelCell(string Text, int X, int Y, int Scale);

public sealed record PillarLayout(IReadOnlyList<DigitCell> Digits, IReadOnlyList<LabelCell> Labels);

public static class LedPillar
{
    // Smallest side margin for the pillars, when chosen automatically and
    // when forced.
    public const float AutoMinWidth   = 100f;
    public const float ForcedMinWidth = 36f;

    /// <summary>
    /// Pillar mode only needs 36 units of side margin, auto needs 100, Over never uses pillars.
    /// </summary>
    public static bool UsePillars(HudMode mode, Margins m) => mode switch {
        HudMode.Pillar => m.MinSideWidth >= ForcedMinWidth,
        HudMode.Over   => false,   // over-panel never uses the side margins
        _              => m.MinSideWidth >= AutoMinWidth,
    };

    // Player 1's score and lives on the left; credits, player 2's score and
    // lives on the right.
    public static PillarLayout Left(RectF bar)
        => Stack(bar, "PLAYER 1", new[] { 8, 9, 10, 11, 12, 13 }, 14, false);

    /// <summary>
    /// Latches 0–5 are this score, 6–7 the credits and 15 the lives; the left side uses 8–13 and
    /// 14.
    /// </summary>
    public static PillarLayout Right(RectF bar)
        => Stack(bar, "PLAYER 2", new[] { 0, 1, 2, 3, 4, 5 }, 15, true);

    private static PillarLayout Stack(RectF bar, string title,
                                      int[] score, int lives, bool credits)
    {
        var digits = new List<DigitCell>();
        var labels = new List<LabelCell>();
        // E.g. width 120 gives pad 9, inner 102, scale 2, pitch 17, segW 13, segH 23, thick 2.
        int pad   = System.Math.Max(3, (int)(bar.Width * 0.08f));
        int inner = System.Math.Max(6, (int)bar.Width - 2 * pad);
        // Label text grows by one scale step per 47 units of inner width.
        int scale = System.Math.Max(1, inner / 47);
        // Six digit slots across the panel.
        double pitch  = inner / 6.0;
        int segW  = System.Math.Max(4, (int)(pitch * 0.78));
        int segH  = segW * 9 / 5;
        int thick = System.Math.Max(1, segW / 6);
        int x0 = (int)bar.X + pad;
        int y = (int)(bar.Height * 0.06f);
        int gap = System.Math.Max(4, (int)(bar.Height * 0.05f));
        if (credits)
        {
            labels.Add(new LabelCell("CREDITS", x0 + (inner - LedStrip.TextWidth("CREDITS", scale)) / 2, y, scale));
            // Each label takes 9 × scale rows before the digits under it.
            y += 9 * scale;
            // Two credit digits span two pitches, centred in the inner width.
            int cw = (int)(2 * pitch);
            int cx = x0 + (inner - cw) / 2;
            for (int i = 0; i < 2; i++)
                digits.Add(new DigitCell(6 + i, cx + (int)(i * pitch), y, segW, segH, thick));
            y += segH + gap * 2;
        }
        labels.Add(new LabelCell(title, x0 + (inner - LedStrip.TextWidth(title, scale)) / 2, y, scale));
        y += 9 * scale;
        for (int i = 0; i < 6; i++)
            digits.Add(new DigitCell(score[i], x0 + (int)(i * pitch), y, segW, segH, thick));
        y += segH + gap;
        labels.Add(new LabelCell("LIVES", x0 + (inner - LedStrip.TextWidth("LIVES", scale)) / 2, y, scale));
        y += 9 * scale;
        // The single lives digit is centred on the panel.
        digits.Add(new DigitCell(lives, x0 + (int)(inner / 2.0 - segW / 2.0), y, segW, segH, thick));
        return new PillarLayout(digits, labels);
    }

    public static void Draw(IOverlayCanvas c, PillarLayout layout, LedDisplay led)
    {
        foreach (var d in layout.Digits)
            LedStrip.DrawDigit(c, d.X, d.Y, d.Width, d.Height, d.Thickness, led.Look(d.Latch));
        foreach (var l in layout.Labels)
            LedStrip.Label(c, l.Text, l.X, l.Y, l.Scale, 0);
    }
}

// Keeps the pillar HUD in sync with the display's size and margins and the
// LED values, redrawing only on change; without pillars the strip is used.
public sealed class LedHud
{
    private readonly HudMode _mode;
    private bool _pillars;                       // currently in pillar mode
    private PillarLayout _left = null!, _right = null!;
    private readonly LedStrip _strip = new();
    private (int W, int H) _size = (-1, -1);
    private int _drawnVersion = -1;              // LED version last drawn in pillars
    private bool _stripDirty = true;

    public LedHud(HudMode mode) => _mode = mode;
    public bool InPillars => _pillars;

    // Returns true when something changed (layout or digits).
    public bool Update(IDisplay display, LedDisplay led)
    {
        var size = display.RenderSize;
        bool changed = false;
        // Margins and pillar choice are read only when the render size changes.
        if (size != _size)
        {
            _size = size;
            var m = display.CurrentMargins;
            bool pillars = LedPillar.UsePillars(_mode, m);
            if (pillars)
            {
                display.SetHudSize(size.Item1, size.Item2);
                _left  = LedPillar.Left(m.Left);
                _right = LedPillar.Right(m.Right);
                display.HudVisible = true;
                // Clearing the overlay only on the switch into pillars removes what the strip drew
                // there.
                if (!_pillars) display.Overlay.Clear(default);
                // Forces the pillars to be drawn even if the LED version has not moved.
                _drawnVersion = -1;
            }
            else
            {
                display.HudVisible = false;
                _stripDirty = true;
                // The strip is drawn in full again on its next update.
                _strip.Invalidate();
            }
            _pillars = pillars;
            changed = true;
        }
        if (_pillars)
        {
            if (led.Version != _drawnVersion)
            {
                var h = display.Hud;
                // Both pillars share one HUD surface, so it is cleared once and both are drawn
                // each time.
                h.Clear(default);
                LedPillar.Draw(h, _left, led);
                LedPillar.Draw(h, _right, led);
                h.MarkDirty();
                _drawnVersion = led.Version;
                changed = true;
            }
        }
        else if (_strip.Update(display.Overlay, led))
            changed = true;
        return changed;
    }
}
