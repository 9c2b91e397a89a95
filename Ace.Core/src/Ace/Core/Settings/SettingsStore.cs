using System;
using System.IO;

namespace Ace.Core.Settings;

/// <summary>
/// Reads and writes settings.json. A missing file is not an error (first run reads as empty); a corrupt one is quarantined as settings.json.bad rather than
/// silently discarded, because a config file is the one thing a user sits down and writes on purpose.
/// </summary>
public sealed class SettingsStore(string path)
{
    private readonly string _path = path;

    public AceSettings Load()
    {
        if (!File.Exists(_path))
        {
            return new AceSettings();
        }

        // The text is read outside the try so the exact contents can be copied to settings.json.bad
        // when parsing fails. A failed read is not caught.
        var text = File.ReadAllText(_path);
        try
        {
            return Json.Deserialize<AceSettings>(text) ?? new AceSettings();
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            File.WriteAllText(_path + ".bad", text);
            return new AceSettings();
        }
    }

    public void Save(AceSettings settings)
    {
        var folder = Path.GetDirectoryName(_path);
        Directory.CreateDirectory(folder);

        var temp = _path + ".tmp";
        // The settings go to a .tmp file first, so a crash mid-write leaves the previous settings.json
        // intact. File.Replace needs an existing destination, which is why a first save uses Move.
        File.WriteAllText(temp, Json.Serialize(settings));
        if (File.Exists(_path))
        {
            File.Replace(temp, _path, null);
        }
        else
        {
            File.Move(temp, _path);
        }
    }
}
