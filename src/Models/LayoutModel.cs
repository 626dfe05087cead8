/*
 * Plain settable classes that JSON turns into one saved layout: grid shape, splitter sizes, panes
 * and column settings.
 */
namespace ExplorerGrid.Models;

/// <summary>保存されるレイアウト 1 件。</summary>
public sealed class LayoutModel
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A layout file without a column count keeps three, since the deserializer leaves the
    /// initializer's value.
    /// </summary>
    public int ColumnCount { get; set; } = 3;
    public List<double> ColumnWidths { get; set; } = new();
    public List<double> RowHeights { get; set; } = new();
    public List<PaneConfig> Panes { get; set; } = new();
    public List<ColumnSetting> Columns { get; set; } = new();
}

/// <summary>レイアウト内のペイン 1 つ。</summary>
public sealed class PaneConfig
{
    public PaneSourceKind Kind { get; set; }
    public string? Path { get; set; }
    public string? Title { get; set; }
}

/// <summary>詳細表示の列の表示有無と幅。</summary>
public sealed class ColumnSetting
{
    public string Key { get; set; } = string.Empty;
    public bool Visible { get; set; }
    public double Width { get; set; }
}
