/*
 * Says what a pane lists: a folder path, or one of three special sources with no path; each
 * factory sets kind and path together.
 */
namespace ExplorerGrid.Models;

public enum PaneSourceKind
{
    Path,
    ThisPc,
    Recent,
    QuickAccess,
}

/// <summary>ペインが一覧表示する対象。</summary>
public sealed class PaneSource
{
    public PaneSourceKind Kind { get; init; }
    public string? Path { get; init; }

    public static PaneSource FromPath(string path) => new() { Kind = PaneSourceKind.Path, Path = path };
    public static PaneSource Recent() => new() { Kind = PaneSourceKind.Recent };
    public static PaneSource QuickAccess() => new() { Kind = PaneSourceKind.QuickAccess };
    public static PaneSource ThisPc() => new() { Kind = PaneSourceKind.ThisPc };
}
