using System.Text.Json;
using Blocker.Core;

namespace Blocker.App;

/// <summary>
/// The person's own choices, kept per Windows user as prefs.json in ApplicationData/TeltaTecBlocker.
/// The agent's Msg reads "lang" from the same file, so the property names stay as they are.
/// </summary>
public sealed class UserPrefs
{
    /// <summary>"en" or "bn", as Localizer.Lang takes it.</summary>
    public string Lang { get; set; } = "en";

    /// <summary>"light" or "dark"; App.ApplyTheme loads the dark theme only for "dark".</summary>
    public string Theme { get; set; } = "light";

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TeltaTecBlocker", "prefs.json");

    /// <summary>A missing or broken file gives the defaults.</summary>
    public static UserPrefs Load()
    {
        try { return JsonSerializer.Deserialize<UserPrefs>(File.ReadAllText(FilePath), Signing.Json) ?? new(); }
        catch { return new(); }
    }

    /// <summary>Writes camelCase ("lang", "theme"). A file that can't be written loses the choice:
    /// a language already set in Localizer.Lang holds for this run, but App.ApplyTheme reads the
    /// file again and keeps the old theme.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Signing.Json));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
