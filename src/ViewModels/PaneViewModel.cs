using System.IO;
using ExplorerGrid.Common;
using ExplorerGrid.Models;
using ExplorerGrid.Services;

namespace ExplorerGrid.ViewModels;

/// <summary>グリッド内の 1 ペイン。対象の一覧を持ち、フォルダなら変更を監視する。</summary>
public sealed class PaneViewModel : ObservableObject, IDisposable
{
    private readonly SynchronizationContext _context;
    private readonly FileSystemWatcher? _watcher;
    private IReadOnlyList<FileItem> _items = Array.Empty<FileItem>();
    private int _reloadPending;

    public PaneViewModel(PaneSource source, string? title)
    {
        Source = source;
        Title = title ?? DefaultTitle(source);
        // Watcher events arrive on a pool thread; the reload goes back to the thread that made the
        // pane (the UI thread in the app).
        _context = SynchronizationContext.Current ?? new SynchronizationContext();
        Reload();

        if (source.Kind == PaneSourceKind.Path && Directory.Exists(source.Path))
        {
            _watcher = new FileSystemWatcher(source.Path);
            _watcher.Created += OnChanged;
            _watcher.Deleted += OnChanged;
            _watcher.Renamed += OnChanged;
            _watcher.Changed += OnChanged;
            _watcher.EnableRaisingEvents = true;
        }
    }

    public string Title { get; }

    public PaneSource Source { get; }

    public IReadOnlyList<FileItem> Items
    {
        get => _items;
        private set => SetProperty(ref _items, value);
    }

    public void Reload() => Items = FileSystemService.Enumerate(Source);

    public PaneConfig ToConfig() => new() { Kind = Source.Kind, Path = Source.Path, Title = Title };

    public void Dispose() => _watcher?.Dispose();

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        // A burst of events (copying many files) queues one reload, not one per event; the flag is
        // cleared before reading so a change during the reload queues another.
        if (Interlocked.Exchange(ref _reloadPending, 1) == 0)
            _context.Post(_ => { Volatile.Write(ref _reloadPending, 0); Reload(); }, null);
    }

    private static string DefaultTitle(PaneSource source) => source.Kind switch
    {
        PaneSourceKind.ThisPc => "PC",
        PaneSourceKind.Recent => "最近使ったファイル",
        PaneSourceKind.QuickAccess => "クイック アクセス",
        // A drive root such as "D:\" has no leaf name, so the path itself is the title.
        _ => Path.GetFileName(source.Path?.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } leaf ? leaf : source.Path ?? string.Empty,
    };
}
