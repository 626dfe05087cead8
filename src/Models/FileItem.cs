/*
 * One listed entry: its kind, display name, full path, size and three timestamps, set once when
 * the item is created.
 */
namespace ExplorerGrid.Models;

public enum FileItemKind
{
    Drive,
    Folder,
    File,
    Special,
}

/// <summary>ペインの一覧に並ぶ 1 項目。</summary>
public sealed class FileItem
{
    public string Name { get; init; } = string.Empty;
    public string FullPath { get; init; } = string.Empty;
    public FileItemKind Kind { get; init; }
    public long Size { get; init; }
    public DateTime Modified { get; init; }
    public DateTime Created { get; init; }
    public DateTime Accessed { get; init; }
}
