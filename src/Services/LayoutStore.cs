/*
 * Reads and writes layouts as indented JSON, one file per name, under the application data folder,
 * and keeps the last active layout's name in a text file beside them. Names become file names by
 * escaping and come back by unescaping, so ListNames returns the names that Save was given. Load
 * turns read and parse failures into null; Save, Delete and the last-active methods catch nothing,
 * so their failures reach the caller.
 */
using System.IO;
using System.Text.Json;
using ExplorerGrid.Models;

namespace ExplorerGrid.Services;

/// <summary>
/// レイアウトを %APPDATA%\ExplorerGrid\layouts に 1 件 1 ファイルの JSON で保存する。
/// </summary>
public static class LayoutStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExplorerGrid");
    private static string LayoutFolder => Path.Combine(Folder, "layouts");
    private static string LastActiveFile => Path.Combine(Folder, "last-active.txt");

    // Escaping keeps any name valid as a file name ("/" and the like) and can be undone exactly.
    private static string FileOf(string name) => Path.Combine(LayoutFolder, Uri.EscapeDataString(name) + ".json");

    public static List<string> ListNames()
    {
        if (!Directory.Exists(LayoutFolder)) return new List<string>();
        // Only .json files count, sorted by the current culture's string order for display.
        return Directory.EnumerateFiles(LayoutFolder, "*.json")
            .Select(f => Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(f)))
            .OrderBy(n => n, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>無いか読めなければ null。</summary>
    public static LayoutModel? Load(string name)
    {
        try
        {
            return JsonSerializer.Deserialize<LayoutModel>(File.ReadAllText(FileOf(name)), Options);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Save(LayoutModel model)
    {
        // The folder is created on the first save; an existing one is left alone.
        Directory.CreateDirectory(LayoutFolder);
        File.WriteAllText(FileOf(model.Name), JsonSerializer.Serialize(model, Options));
    }

    public static void Delete(string name) => File.Delete(FileOf(name));

    public static string? LoadLastActiveName()
        => File.Exists(LastActiveFile) ? File.ReadAllText(LastActiveFile) : null;

    public static void SaveLastActiveName(string name)
    {
        // Creates the parent folder, which the first save may not have made yet.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(LastActiveFile, name);
    }
}
