namespace RennoRex.App.Rom;

using RennoRex.Video;
using RennoRex.Boards.Lair;

/// <summary>the mapping from disc (message) frames to rom file frames (frames in the current video file)</summary>
public sealed record FrameMap(int Offset, double Scale, string Profile, int ShiftFrom = int.MaxValue,
        int ShiftBy = 0, double Bias = 0.0)
{
    public int FirstDiscFrame => Offset;

    /// <summary>the file frame a disc frame is shown as, skipping the picture the cut version never shows</summary>
    public int ToFile(int disc)
    {
        // From ShiftFrom on, the origin moves back by ShiftBy, so a disc frame lands ShiftBy*Scale
        // pictures later in the file. The default ShiftFrom of int.MaxValue leaves ordinary disc
        // frames unshifted.
        var first = disc >= ShiftFrom ? Offset - ShiftBy : Offset;
        // Rounds to the nearest picture, with halves going up. The 1e-9 stops a product meant to
        // be exactly .5 from coming out just under and rounding down. Example, 24p Cliff Hanger
        // (Offset 9, Scale 0.8, Bias 1): disc 12 gives 3*0.8+1 = 3.4, which is picture 3.
        return (int)Math.Floor((disc - first) * Scale + Bias + 0.5 + 1e-9);
    }

    /// <summary>the disc frame shown at a file frame (the rom reports the file's own frames)</summary>
    public int ToDisc(int file)
    {
        // This inverts ToFile on the unshifted line with the same rounding, and the shift is
        // judged on that result. Example with Offset 9, Scale 0.8, Bias 1: file 99 gives
        // (99-1)/0.8 = 122.5, rounded to 123, which is disc 132.
        var first = (int)Math.Floor((file - Bias) / Scale + 0.5 + 1e-9) + Offset;
        return first < ShiftFrom ? first : first - ShiftBy;
    }

    /// <summary>the latest disc frame along the cuts with a measured picture: the end of the file, given the frame count</summary>
    public int LastDiscFrame(int frameCount)
    {
        // Rounding in ToDisc can give a disc frame whose own ToFile lies past the last picture, so
        // step back until it maps inside the file. The loop relies on a positive Scale, so that
        // ToFile falls as the disc frame falls.
        var last = ToDisc(frameCount - 1);
        while (ToFile(last) > frameCount - 1) last--;
        return last;
    }

    /// <summary>for cliff hanger: the version on screen depends on the video file (30i = 29.97 fps, 24p = 23.976 fps)</summary>
    public static FrameMap ForCliff(VideoInfo info, int? offsetOverride, double? scaleOverride, out string warning,
            string videoName = null)
    {
        warning = null;
        var fps = info.FrameRate.ToDouble();
        // The frame rate decides first. The file name counts only when the rate matches none of
        // 29.97, 23.976 or 24 within 0.1, and a null name leaves the rate alone to decide. A 29.97
        // fps file named '24p' is still taken as 30i.
        var file30i = Math.Abs(fps - 29.97002997002997) < 0.1
            || (Math.Abs(fps - 23.976023976023978) >= 0.1 && Math.Abs(fps - 24.0) >= 0.1
                && videoName != null && videoName.Contains("30i", StringComparison.OrdinalIgnoreCase));
        // This is tested only after 30i is ruled out, so at an unmatched rate a name holding both
        // '30i' and '24p' counts as 30i.
        var file24p = !file30i && (Math.Abs(fps - 23.976023976023978) < 0.1 || Math.Abs(fps - 24.0) < 0.1
            || (videoName != null && videoName.Contains("24p", StringComparison.OrdinalIgnoreCase)));
        FrameMap map;
        if (file30i)
            // the 30i file (29.97 fps, 'Cliff Hanger (US).mp4' / DL-1420_30i_OGS3-H.bin): k30i = frame - 9
            map = new FrameMap(9, 1.0, "Cliff Hanger 30i file (29.97 fps)");
        else if (file24p)
            // the 24p file (23.976 fps, '24p'), slowed to keep the disc's picture timing: k24p = 0.8*(frame - 9) + 1
            map = new FrameMap(9, 0.8, "Cliff Hanger 24p file (23.976 fps)", Bias: 1.0);
        else
        {
            // on laserdisc the 30i content runs 25% faster than the 24p content, so guess the file's speed
            var scale = Math.Round(fps / 29.97002997002997, 4);
            // Example: 25 fps gives 25/29.97 = 0.8342 and, being below 1, the 24p Bias of 1. A
            // 59.94 fps file gives 2.0 and no bias.
            map = new FrameMap(9, scale, "unknown file", Bias: scale < 1.0 ? 1.0 : 0.0);
            warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not one of the two "
                + "Cliff Hanger files the frame mapping was measured on (29.97 fps \'30i\' and 23.976 fps "
                + "\'24p\'); scenes may start at the wrong picture. Use --frame-offset and --frame-scale if you know the mapping.";
        }
        // Overrides come after detection, so they replace the detected value but keep the warning,
        // the Bias and the shift. The profile text records each override.
        if (offsetOverride != null) map = map with { Offset = offsetOverride.Value, Profile = map.Profile + ", offset overridden" };
        if (scaleOverride != null) map = map with { Scale = scaleOverride.Value, Profile = map.Profile + ", scale overridden" };
        return map;
    }

    /// <summary>for cobra command: one file at 25 fps, scaled and shifted onto the disc frames</summary>
    public static FrameMap ForCobra(VideoInfo info, int? offsetOverride, double? scaleOverride, double? biasOverride, out string warning)
    {
        warning = null;
        var fps = info.FrameRate.ToDouble();
        FrameMap map;
        if (Math.Abs(fps - 25.0) < 0.05)
            map = new FrameMap(0, 0.83415, "Cobra Command 25 fps file", Bias: -2.95);
        else
        {
            // the old 29.97.mp4 and other framerates: keep the scale ratio, but the 25 fps shifts no longer hold exactly
            map = new FrameMap(0, 0.83415 * fps / 25.0, "unknown file", Bias: -2.95);
            warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not the 25 fps Cobra Command "
                + "file the frame mapping was measured on; scenes may start at the wrong picture. Use --frame-offset,"
                + " --frame-scale and --frame-bias if you know the mapping.";
        }
        if (offsetOverride != null) map = map with { Offset = offsetOverride.Value, Profile = map.Profile + ", offset overridden" };
        if (scaleOverride != null) map = map with { Scale = scaleOverride.Value, Profile = map.Profile + ", scale overridden" };
        // Only Cobra Command takes a bias override; the other games keep their built-in Bias.
        if (biasOverride != null) map = map with { Bias = biasOverride.Value, Profile = map.Profile + ", bias overridden" };
        return map;
    }

    /// <summary>for firefox: one file (the US 29.97 fps video), picture = disc frame - 1, so that disc frame 151 shows picture 150</summary>
    public static FrameMap ForFirefox(VideoInfo info, int? offsetOverride, double? scaleOverride, out string warning)
    {
        warning = null;
        var fps = info.FrameRate.ToDouble();
        // Disc 151 gives picture 150, and disc 0 gives picture -1.
        var map = new FrameMap(1, 1.0, "Firefox disc (picture = disc frame - 1)");
        // A mismatch only produces the warning; the map is the same either way.
        if (info.Width != 640 || info.Height != 480 || Math.Abs(fps - 29.97002997002997) > 0.05)
            warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not the 640x480 "
                + "29.97 fps Firefox file the frame mapping was measured on; scenes may start at the wrong picture. "
                + "Use --frame-offset and --frame-scale if you know the mapping.";
        if (offsetOverride != null) map = map with { Offset = offsetOverride.Value, Profile = map.Profile + ", offset overridden" };
        if (scaleOverride != null) map = map with { Scale = scaleOverride.Value, Profile = map.Profile + ", scale overridden" };
        return map;
    }

    /// <summary>for badlands_dxl (the only badlands video): one 640x480 file at 29.97 fps, its picture = disc frame - 152</summary>
    public static FrameMap ForBadlands(VideoInfo info, int? offsetOverride, double? scaleOverride, out string warning)
    {
        warning = null;
        var fps = info.FrameRate.ToDouble();
        // With Offset 151 and Bias -1, disc 152 gives 1-1 = 0, which is picture 0, and ToDisc(0)
        // gives 152 back.
        var map = new FrameMap(151, 1.0, "Badlands 640x480 file (picture = disc frame - 152; disc frame 151 shows picture 0)",
            Bias: -1.0);
        if (info.Width != 640 || info.Height != 480 || Math.Abs(fps - 29.97002997002997) > 0.05)
            warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not the 640x480 29.97 fps "
                + "Badlands file the frame mapping was taken from; scenes may start at the wrong picture. "
                + "Use --frame-offset and --frame-scale if you know the mapping.";
        if (offsetOverride != null) map = map with { Offset = offsetOverride.Value, Profile = map.Profile + ", offset overridden" };
        if (scaleOverride != null) map = map with { Scale = scaleOverride.Value, Profile = map.Profile + ", scale overridden" };
        return map;
    }

    /// <summary>for bega_battle (the only bega_battle video): one 512x480 file at 29.97 fps, its picture = disc frame - 300</summary>
    public static FrameMap ForBega(VideoInfo info, int? offsetOverride, double? scaleOverride, out string warning)
    {
        warning = null;
        var fps = info.FrameRate.ToDouble();
        // Disc 300 is picture 0, and earlier disc frames give negative pictures.
        var map = new FrameMap(300, 1.0, "Bega's Battle 512x480 file (picture = disc frame - 300; scene cuts checked)");
        if (info.Width != 512 || info.Height != 480 || Math.Abs(fps - 29.97002997002997) > 0.05)
            warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not the 512x480 "
                + "29.97 fps Bega's Battle file the frame mapping was taken from; scenes may start at the wrong picture. "
                + "Use --frame-offset and --frame-scale if you know the mapping.";
        if (offsetOverride != null) map = map with { Offset = offsetOverride.Value, Profile = map.Profile + ", offset overridden" };
        if (scaleOverride != null) map = map with { Scale = scaleOverride.Value, Profile = map.Profile + ", scale overridden" };
        return map;
    }

    /// <summary>for esh (the only esh video): one file at 29.97 fps, the first reading of its picture = the disc frame</summary>
    public static FrameMap ForEsh(VideoInfo info, int? offsetOverride, double? scaleOverride, out string warning)
    {
        warning = null;
        var fps = info.FrameRate.ToDouble();
        var map = new FrameMap(0, 1.0, "Esh's Aurunmilla file (picture = disc frame; first reading)");
        // Only the frame rate is checked, so any picture size passes without a warning.
        if (Math.Abs(fps - 29.97002997002997) > 0.05)
            warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not the 29.97 fps Esh's "
                + "Aurunmilla file the frame mapping was taken from; scenes may start at the wrong picture. "
                + "Use --frame-offset and --frame-scale if you know the mapping.";
        if (offsetOverride != null) map = map with { Offset = offsetOverride.Value, Profile = map.Profile + ", offset overridden" };
        if (scaleOverride != null) map = map with { Scale = scaleOverride.Value, Profile = map.Profile + ", scale overridden" };
        return map;
    }

    /// <summary>for inter_stellar (the only inter_stellar video): one file at 29.97 fps, its picture = disc frame - 1</summary>
    public static FrameMap ForInterstellar(VideoInfo info, int? offsetOverride, double? scaleOverride, out string warning)
    {
        warning = null;
        var fps = info.FrameRate.ToDouble();
        var map = new FrameMap(1, 1.0, "Inter Stellar file (picture = disc frame - 1; scene cuts)");
        if (Math.Abs(fps - 29.97002997002997) > 0.05)
            warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not the 29.97 fps Inter "
                + "Stellar file the frame mapping was taken from; scenes may start at the wrong picture. "
                + "Use --frame-offset and --frame-scale if you know the mapping.";
        if (offsetOverride != null) map = map with { Offset = offsetOverride.Value, Profile = map.Profile + ", offset overridden" };
        if (scaleOverride != null) map = map with { Scale = scaleOverride.Value, Profile = map.Profile + ", scale overridden" };
        return map;
    }

    /// <summary>for mach3 (the only mach3 video): one file at 29.97 fps, its picture = disc frame</summary>
    public static FrameMap ForMach3(VideoInfo info, int? offsetOverride, double? scaleOverride, out string warning)
    {
        warning = null;
        var fps = info.FrameRate.ToDouble();
        var map = new FrameMap(0, 1.0, "M.A.C.H. 3 file (picture = disc frame)");
        if (Math.Abs(fps - 29.97002997002997) > 0.05)
            warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not the 29.97 fps M.A.C.H. 3 "
                + "file the frame mapping was taken from; scenes may start at the wrong picture. "
                + "Use --frame-offset and --frame-scale if you know the mapping.";
        if (offsetOverride != null) map = map with { Offset = offsetOverride.Value, Profile = map.Profile + ", offset overridden" };
        if (scaleOverride != null) map = map with { Scale = scaleOverride.Value, Profile = map.Profile + ", scale overridden" };
        return map;
    }

    /// <summary>for road_blaster (the only road_blaster video): one 512x480 file at 29.97 fps, its picture = disc frame - 1</summary>
    public static FrameMap ForRoadBlaster(VideoInfo info, int? offsetOverride, double? scaleOverride, out string warning)
    {
        warning = null;
        var fps = info.FrameRate.ToDouble();
        var map = new FrameMap(1, 1.0, "Road Blaster 512x480 file (picture = disc frame - 1)");
        if (info.Width != 512 || info.Height != 480 || Math.Abs(fps - 29.97002997002997) > 0.05)
            warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not the 512x480 "
                + "29.97 fps Road Blaster file the frame mapping was taken from; scenes may start at the wrong picture. "
                + "Use --frame-offset and --frame-scale if you know the mapping.";
        if (offsetOverride != null) map = map with { Offset = offsetOverride.Value, Profile = map.Profile + ", offset overridden" };
        if (scaleOverride != null) map = map with { Scale = scaleOverride.Value, Profile = map.Profile + ", scale overridden" };
        return map;
    }

    /// <summary>for sdq (the only sdq video): one 512x480 file at 29.97 fps, its picture = disc frame - 3600</summary>
    public static FrameMap ForSdq(VideoInfo info, int? offsetOverride, double? scaleOverride, out string warning)
    {
        warning = null;
        var fps = info.FrameRate.ToDouble();
        // Disc 3600 is picture 0, and anything earlier lands before the file.
        var map = new FrameMap(3600, 1.0, "Super Don Quix-ote disc (picture = disc frame - 3600)");
        if (info.Width != 512 || info.Height != 480 || Math.Abs(fps - 29.97002997002997) > 0.05)
            warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not the 512x480 "
                + "29.97 fps Super Don Quix-ote file the frame mapping was taken from; scenes may start at the wrong picture. "
                + "Use --frame-offset and --frame-scale if you know the mapping.";
        if (offsetOverride != null) map = map with { Offset = offsetOverride.Value, Profile = map.Profile + ", offset overridden" };
        if (scaleOverride != null) map = map with { Scale = scaleOverride.Value, Profile = map.Profile + ", scale overridden" };
        return map;
    }

    /// <summary>the map for the default game profile's file</summary>
    public static FrameMap ForVideo(VideoInfo info, int? offsetOverride, double? scaleOverride, out string warning)
        => ForVideo(GameProfile.Lair, info, offsetOverride, scaleOverride, out warning);

    /// <summary>the map for the boot game's file; space ace uses the game's own file offset and cut, the other games name their
    /// released files (original, hd 4:3)</summary>
    public static FrameMap ForVideo(GameProfile game, VideoInfo info, int? offsetOverride, double? scaleOverride,
        out string warning)
    {
        warning = null;
        FrameMap map;
        var fps = info.FrameRate.ToDouble();
        // Space Ace takes its offset and cut from the game profile and keeps them even for an
        // unknown file; only the profile text and the warning differ.
        if (game.Name == "ace")
        {
            // These checks use a 0.01 fps tolerance, tighter than the 0.05 and 0.1 used elsewhere.
            if (info.Width == 640 && info.Height == 480 && Math.Abs(fps - 23.976023976023978) < 0.01)
                map = new FrameMap(game.SdFileOffset, 1.0, "Space Ace file (640x480, 23.976 fps)",
                    game.FileShiftFrom, game.FileShiftBy);
            else
            {
                map = new FrameMap(game.SdFileOffset, 1.0, "unknown file", game.FileShiftFrom, game.FileShiftBy);
                warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not the Space Ace file the "
                    + "frame mapping was measured on (640x480 at 23.976 fps); scenes may start at the wrong picture. "
                    + "Use --frame-offset and --frame-scale if you know the mapping.";
            }
        }
        else if (info.Width == 1024 && info.Height == 768 && Math.Abs(fps - 24.0) < 0.01)
            map = new FrameMap(151, 1.001, "HD 4:3 (1024x768, 24 fps)");
        else if (info.Width == 640 && info.Height == 480 && Math.Abs(fps - 23.976023976023978) < 0.01)
            map = new FrameMap(151, 1.0, "SD original (640x480, 23.976 fps)");
        else
        {
            // An unknown file falls back to the SD mapping, offset 151 at Scale 1. The HD Scale of
            // 1.001 is 24/23.976: disc 1151 gives 1000*1.001 = 1001, one picture ahead of SD.
            map = new FrameMap(151, 1.0, "unknown file");
            warning = $"this video ({info.Width}x{info.Height}, {fps:0.###} fps) is not one of the two files the "
                + "frame mapping was measured on (HD 4:3 1024x768 at 24 fps, SD 640x480 at 23.976 fps); a re-edited "
                + "disc has different frame numbers, so scenes may start at the wrong picture. Use --frame-offset and "
                + "--frame-scale if you know the mapping.";
        }
        if (offsetOverride != null) map = map with { Offset = offsetOverride.Value, Profile = map.Profile + ", offset overridden" };
        if (scaleOverride != null) map = map with { Scale = scaleOverride.Value, Profile = map.Profile + ", scale overridden" };
        return map;
    }
}
