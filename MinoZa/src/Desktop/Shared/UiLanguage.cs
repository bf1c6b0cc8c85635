/*
 * Maps a culture name to one of two supported UI languages and stores a user's choice as a small
 * JSON file under a per-user folder. Save validates the language, checks that no existing part of
 * the path is a reparse point, then writes a temporary file and moves it over the target. Resolve
 * returns the stored choice when the file passes the same path check and parses strictly;
 * otherwise it falls back to Normalize on the given or current UI culture.
 */
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MinoZa.Desktop.Shared;

internal static class UiLanguage
{
    /// <summary>
    /// Null and any culture outside the "el" family become "en": "el-GR" gives "el", while "ell"
    /// and "elx" give "en".
    /// </summary>
    public static string Normalize(string? language) =>
        language?.Equals("el", StringComparison.OrdinalIgnoreCase) == true || language?.StartsWith("el-", StringComparison.OrdinalIgnoreCase) == true ? "el" : "en";
    public static string WindowsDefault(string? culture = null) => Normalize(culture ?? CultureInfo.CurrentUICulture.Name);
}

internal sealed class UiLanguagePreferences(string directory)
{
    private readonly string root = Path.GetFullPath(directory);
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MinoZa", "DuctDesign", "Preferences");
    public string FilePath => Path.Combine(root, "ui-language.json");

    public void Save(string language)
    {
        // Only the two values Resolve accepts can be stored, so a saved file always reads back.
        if (language is not "en" and not "el") throw new ArgumentException(nameof(language));
        // A preference directory equal to a drive or volume root is refused.
        if (root == Path.GetPathRoot(root)) throw new IOException("preference_root");
        CheckPath(root);
        // The path check runs before the directory is created and again on the file path, so
        // neither the folder nor the file can be a reparse point.
        Directory.CreateDirectory(root);
        CheckPath(FilePath);
        // A random suffix together with CreateNew gives each save its own temporary file and never
        // opens one that already exists.
        var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Preference(1, language), Json);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // The bytes are forced to disk before the move, so the target file is replaced
                // only by complete content.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, FilePath, overwrite: true);
        }
        finally
        {
            // This runs only when writing or the move failed, since a successful move leaves no
            // temporary file.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// The language that Save stored, else the Windows default for <paramref name="language"/>
    /// (null: the current UI culture). A missing, linked, oversized or malformed file, or one with
    /// another schema or language, counts as no saved choice.
    /// </summary>
    public string Resolve(string? language = null)
    {
        try
        {
            CheckPath(FilePath);
            // The 4096-byte cap is checked before reading; unknown JSON members throw
            // JsonException, which the catch turns into the default.
            if (new FileInfo(FilePath) is { Exists: true, Length: <= 4096 }
                && JsonSerializer.Deserialize<Preference>(File.ReadAllBytes(FilePath), Json) is { Schema: 1, Language: "en" or "el" } saved) return saved.Language;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return UiLanguage.WindowsDefault(language);
    }

    private static void CheckPath(string path)
    {
        // Walks from the path up through each parent until GetDirectoryName returns null at the
        // root, and tests only the entries that exist.
        for (string? current = path; current is not (null or ""); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("preference_link");
        }
    }

    private sealed record Preference(int Schema, string Language);
}
