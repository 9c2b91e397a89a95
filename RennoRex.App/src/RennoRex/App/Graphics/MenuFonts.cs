namespace RennoRex.App.Graphics;

/// <summary>
/// Locates the menu fonts. Rajdhani is looked for next to the application and
/// in the data folders above it; when it is missing the Windows system fonts
/// are used as a graceful fallback.
/// </summary>
public static class MenuFonts
{
    /// <summary>The bold face and, when present, the regular (Medium-weight) face,
    /// or null when nothing usable is found.</summary>
    public static (string Bold, string? Medium)? Find(string? explicitFont)
    {
        // An explicit path skips every search. It is returned alone if the file exists, otherwise
        // the result is null with no fallback.
        if (!string.IsNullOrWhiteSpace(explicitFont))
            return File.Exists(explicitFont) ? (explicitFont, null) : null;

        var baseDir = AppContext.BaseDirectory;
        var dirs = new List<string> { Path.Combine(baseDir, "fonts"), baseDir };
        // Walk a few directories up: during development the fonts live above
        // the build output.
        for (var up = Path.GetDirectoryName(baseDir.TrimEnd('\\', '/')); up != null; up = Path.GetDirectoryName(up))
        {
            dirs.Add(Path.Combine(up, "Data", "fonts"));      // source checkout
            dirs.Add(Path.Combine(up, "data", "ui", "fonts"));// extracted install
            // The list starts with two entries and gains two per level, so at most six parent
            // levels are searched, fewer when the root comes first.
            if (dirs.Count > 12) break;
        }

        foreach (var d in dirs)
        {
            var bold = Path.Combine(d, "Rajdhani-Bold.ttf");
            // Only the bold face qualifies a folder. The first folder that has it wins, even if
            // its Medium face is missing.
            if (!File.Exists(bold)) continue;
            var medium = Path.Combine(d, "Rajdhani-Medium.ttf");
            return (bold, File.Exists(medium) ? medium : null);
        }

        // Windows system fonts as a last resort.
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (!string.IsNullOrEmpty(fonts))
        {
            // Segoe UI is tried before Arial.
            foreach (var (b, r) in new[] { ("segoeuib.ttf", "segoeui.ttf"), ("arialbd.ttf", "arial.ttf") })
            {
                if (File.Exists(Path.Combine(fonts, b)))
                    return (Path.Combine(fonts, b),
                            File.Exists(Path.Combine(fonts, r)) ? Path.Combine(fonts, r) : null);
            }
        }
        return null;
    }
}
