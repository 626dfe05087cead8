/*
 * Fixed set of the five detail-view columns with headers and default widths, and the starting
 * column settings derived from it.
 */
namespace ExplorerGrid.Models;

/// <summary>詳細表示で選べる列。Key は FileItem の値を指す。</summary>
public sealed record ColumnDef(string Key, string Header, double DefaultWidth);

public static class ColumnCatalog
{
    /// <summary>
    /// The header menu lists the columns in this order.
    /// </summary>
    public static IReadOnlyList<ColumnDef> All { get; } = new[]
    {
        new ColumnDef("name", "名前", 240),
        new ColumnDef("modified", "更新日時", 140),
        new ColumnDef("size", "サイズ", 90),
        new ColumnDef("created", "作成日時", 140),
        new ColumnDef("accessed", "アクセス日時", 140),
    };

    // Columns shown until the user changes them.
    private static readonly string[] DefaultKeys = { "name", "modified", "size" };

    /// <summary>
    /// Null for a key the catalog does not hold.
    /// </summary>
    public static ColumnDef? Find(string key) => All.FirstOrDefault(d => d.Key == key);

    /// <summary>呼ぶたびに新しいリストを返すので、呼び出し側が書き換えてよい。</summary>
    public static List<ColumnSetting> Defaults()
        => All.Select(d => new ColumnSetting { Key = d.Key, Visible = DefaultKeys.Contains(d.Key), Width = d.DefaultWidth }).ToList();
}
