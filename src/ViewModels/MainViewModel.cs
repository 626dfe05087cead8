/*
 * Holds the grid screen's state: the ordered panes, the column count, optional column widths and
 * row heights, and the detail-column settings. BuildCurrentModel turns this state into a
 * LayoutModel, and ApplyLayout rebuilds the state from one. LayoutStore persists these models by
 * name and remembers the last active one. The view supplies the folder, name and confirm
 * delegates, and it listens to LayoutChanged, ColumnsChanged and SaveRequested to redraw or to
 * push its current sizes back. The constructor reloads the name list before loading a layout,
 * because ApplyLayout checks that list to decide the selected name.
 */
using System.Collections.ObjectModel;
using System.IO;
using ExplorerGrid.Common;
using ExplorerGrid.Models;
using ExplorerGrid.Services;

namespace ExplorerGrid.ViewModels;

/// <summary>
/// 画面全体の状態（ペイン一覧・列数・表示列）とレイアウトの保存・読込を担う ViewModel。
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    public const int MaxColumns = 6;

    private string? _selectedLayoutName;
    private int _columnCount = 3;
    private List<ColumnSetting> _columns = ColumnCatalog.Defaults();

    public ObservableCollection<string> LayoutNames { get; } = new();

    private string _currentLayoutName = "既定";

    public MainViewModel()
    {
        AddFolderPaneCommand = new RelayCommand(() => AddFolderPane());
        AddRecentPaneCommand = new RelayCommand(() => AddPane(PaneSource.Recent()));
        AddQuickAccessPaneCommand = new RelayCommand(() => AddPane(PaneSource.QuickAccess()));
        AddThisPcPaneCommand = new RelayCommand(() => AddPane(PaneSource.ThisPc()));
        // The command parameter may be any object, and it acts only when that object is a
        // PaneViewModel.
        RemovePaneCommand = new RelayCommand(p => { if (p is PaneViewModel pane) RemovePane(pane); });

        RefreshAllCommand = new RelayCommand(() => RefreshAll());
        SaveLayoutCommand = new RelayCommand(SaveCurrent);
        SaveAsLayoutCommand = new RelayCommand(SaveAs);
        // Delete is enabled only when the current name exists in the saved list. A default layout
        // that has never been saved cannot be deleted.
        DeleteLayoutCommand = new RelayCommand(DeleteCurrent, () => LayoutNames.Contains(CurrentLayoutName));

        // Offers the values 1 through MaxColumns, which is 1 to 6.
        ColumnOptions = Enumerable.Range(1, MaxColumns).ToList();

        ReloadLayoutList();
        LoadInitial();
    }

    // ---- プロパティ ----

    public ObservableCollection<PaneViewModel> Panes { get; } = new();

    public int ColumnCount
    {
        get => _columnCount;
        set
        {
            // Out-of-range values are clamped, so 0 becomes 1 and 9 becomes 6. When the stored
            // value actually changes, the sizes from the old grid are dropped and LayoutChanged
            // fires. Setting the same value does nothing.
            var c = Math.Clamp(value, 1, MaxColumns);
            if (SetProperty(ref _columnCount, c))
            {
                ColumnWidths = null;
                RowHeights = null;
                LayoutChanged?.Invoke();
            }
        }
    }

    public IReadOnlyList<int> ColumnOptions { get; }

    /// <summary>列の幅。未指定なら null。</summary>
    public List<double>? ColumnWidths { get; set; }

    /// <summary>行の高さ。未指定なら null。</summary>
    public List<double>? RowHeights { get; set; }

    /// <summary>列数・ペイン構成の変更を通知する。</summary>
    public event Action? LayoutChanged;

    // ---- 詳細表示の列 ----

    public IReadOnlyList<ColumnDef> VisibleColumns()
    {
        var list = new List<ColumnDef>();
        // The result follows the catalog order, not the order of _columns. A catalog key with no
        // setting counts as hidden.
        foreach (var def in ColumnCatalog.All)
        {
            var setting = _columns.FirstOrDefault(c => c.Key == def.Key);
            if (setting != null && setting.Visible)
                list.Add(def);
        }
        return list;
    }

    public bool IsColumnVisible(string key)
        => _columns.FirstOrDefault(c => c.Key == key)?.Visible ?? false;

    public double ColumnWidth(string key)
    {
        var setting = _columns.FirstOrDefault(c => c.Key == key);
        var def = ColumnCatalog.Find(key);
        // The negated test also sends NaN to the fallback. A width of 0 or NaN uses the catalog
        // default, or 100 when the key is not in the catalog.
        if (setting == null || !(setting.Width > 0))
            return def?.DefaultWidth ?? 100;
        return setting.Width;
    }

    public void ToggleColumn(string key)
    {
        var setting = _columns.FirstOrDefault(c => c.Key == key);
        // A key with no setting yet is added as visible, so its first toggle shows the column.
        if (setting == null)
        {
            var def = ColumnCatalog.Find(key);
            _columns.Add(new ColumnSetting { Key = key, Visible = true, Width = def?.DefaultWidth ?? 100 });
        }
        else
        {
            setting.Visible = !setting.Visible;
        }
        ColumnsChanged?.Invoke();
    }

    public void SetColumnWidth(string key, double width)
    {
        var setting = _columns.FirstOrDefault(c => c.Key == key);
        // Unknown keys and widths of zero or less are ignored. No ColumnsChanged is raised here.
        if (setting != null && width > 0)
            setting.Width = width;
    }

    public event Action? ColumnsChanged;

    public string CurrentLayoutName
    {
        get => _currentLayoutName;
        set
        {
            // The delete command's CanExecute depends on this name, so any real change re-queries
            // it.
            if (SetProperty(ref _currentLayoutName, value))
                DeleteLayoutCommand.RaiseCanExecuteChanged();
        }
    }

    public string? SelectedLayoutName
    {
        get => _selectedLayoutName;
        set
        {
            // Choosing a different non-empty name loads that layout. ApplyLayout and SaveCurrent
            // write the backing field directly, so they never re-enter this load.
            if (SetProperty(ref _selectedLayoutName, value) && !string.IsNullOrEmpty(value) && value != CurrentLayoutName)
                LoadLayout(value);
        }
    }

    public Func<string?>? PickFolder { get; set; }
    public Func<string, string, string?>? PromptName { get; set; }
    public Func<string, bool>? Confirm { get; set; }

    public RelayCommand AddFolderPaneCommand { get; }
    public RelayCommand AddRecentPaneCommand { get; }
    public RelayCommand AddQuickAccessPaneCommand { get; }
    public RelayCommand AddThisPcPaneCommand { get; }
    public RelayCommand RemovePaneCommand { get; }

    public RelayCommand RefreshAllCommand { get; }
    public RelayCommand SaveLayoutCommand { get; }
    public RelayCommand SaveAsLayoutCommand { get; }
    public RelayCommand DeleteLayoutCommand { get; }

    // ---- ペイン操作 ----

    private void AddFolderPane()
    {
        // Nothing happens when no picker is set or the picker returns null or empty.
        var path = PickFolder?.Invoke();
        if (!string.IsNullOrEmpty(path))
            AddPane(PaneSource.FromPath(path));
    }

    public void AddPane(PaneSource source, string? title = null)
    {
        Panes.Add(new PaneViewModel(source, title));
        LayoutChanged?.Invoke();
    }

    public void RemovePane(PaneViewModel pane)
    {
        if (Panes.Remove(pane))
        {
            // The pane is disposed only when it was really in the list.
            pane.Dispose();
            LayoutChanged?.Invoke();
        }
    }

    /// <summary>ドラッグ＆ドロップによる並べ替え。</summary>
    public void MovePane(int from, int to)
    {
        if (from < 0 || from >= Panes.Count) return;
        // The target index is clamped, so with 4 panes a target of 10 becomes 3. An invalid source
        // index is ignored instead.
        to = Math.Clamp(to, 0, Panes.Count - 1);
        if (from == to) return;
        Panes.Move(from, to);
        LayoutChanged?.Invoke();
    }

    /// <summary>すべてのペインを再読込する。</summary>
    public void RefreshAll()
    {
        foreach (var p in Panes)
            p.Reload();
    }

    public void ReloadLayoutList()
    {
        var names = LayoutStore.ListNames();
        LayoutNames.Clear();
        foreach (var n in names) LayoutNames.Add(n);
    }

    // ---- 現在レイアウトの保存・復元 ----

    private void LoadInitial()
    {
        // 最後に使っていたレイアウトがあれば復元し、なければ既定のレイアウトで開く
        var last = LayoutStore.LoadLastActiveName();
        // Falls back to the default layout when no last name is stored or that layout no longer
        // loads.
        if (!string.IsNullOrEmpty(last))
        {
            var model = LayoutStore.Load(last);
            if (model != null) { ApplyLayout(model); return; }
        }
        ApplyLayout(DefaultLayout());
    }

    private void LoadLayout(string name)
    {
        var model = LayoutStore.Load(name);
        if (model == null) return;
        ApplyLayout(model);
        // The last active name is recorded only after a layout loads successfully.
        LayoutStore.SaveLastActiveName(name);
    }

    /// <summary>現在の状態からレイアウトモデルを作る。</summary>
    public LayoutModel BuildCurrentModel()
    {
        // Copies the size lists and the column settings, so the returned model shares no mutable
        // list with this object. Null sizes become empty lists.
        return new LayoutModel
        {
            Name = CurrentLayoutName,
            ColumnCount = ColumnCount,
            ColumnWidths = ColumnWidths == null ? new List<double>() : new List<double>(ColumnWidths),
            RowHeights = RowHeights == null ? new List<double>() : new List<double>(RowHeights),
            Panes = Panes.Select(p => p.ToConfig()).ToList(),
            Columns = _columns.Select(c => new ColumnSetting { Key = c.Key, Visible = c.Visible, Width = c.Width }).ToList(),
        };
    }

    private void ApplyLayout(LayoutModel model)
    {
        // Existing panes are disposed before the collection is cleared.
        foreach (var p in Panes) p.Dispose();
        Panes.Clear();

        // Writing the field skips the setter, which would reset the sizes applied next and raise
        // an extra LayoutChanged. The change notice is raised by hand.
        _columnCount = Math.Clamp(model.ColumnCount, 1, MaxColumns);
        OnPropertyChanged(nameof(ColumnCount));
        // An empty stored list maps back to null, meaning no size is specified.
        ColumnWidths = model.ColumnWidths is { Count: > 0 } ? new List<double>(model.ColumnWidths) : null;
        RowHeights = model.RowHeights is { Count: > 0 } ? new List<double>(model.RowHeights) : null;
        // An empty or missing column list falls back to the catalog defaults.
        _columns = model.Columns is { Count: > 0 }
            ? model.Columns.Select(c => new ColumnSetting { Key = c.Key, Visible = c.Visible, Width = c.Width }).ToList()
            : ColumnCatalog.Defaults();
        ColumnsChanged?.Invoke();

        foreach (var config in model.Panes)
        {
            var source = new PaneSource { Kind = config.Kind, Path = config.Path };
            // A blank title is passed as null.
            Panes.Add(new PaneViewModel(source, string.IsNullOrWhiteSpace(config.Title) ? null : config.Title));
        }

        CurrentLayoutName = model.Name;
        // The field is set directly so the setter does not load the layout again. The selection
        // stays null when the name is not in the saved list.
        _selectedLayoutName = LayoutNames.Contains(model.Name) ? model.Name : null;
        OnPropertyChanged(nameof(SelectedLayoutName));
        LayoutChanged?.Invoke();
    }

    private void SaveCurrent()
    {
        // Raised before the model is built, so handlers can still update the state that
        // BuildCurrentModel reads.
        SaveRequested?.Invoke();
        var model = BuildCurrentModel();
        LayoutStore.Save(model);
        LayoutStore.SaveLastActiveName(model.Name);
        ReloadLayoutList();
        // Selection is set without the setter to avoid reloading, and delete is re-queried because
        // the name is now saved.
        _selectedLayoutName = model.Name;
        OnPropertyChanged(nameof(SelectedLayoutName));
        DeleteLayoutCommand.RaiseCanExecuteChanged();
    }

    private void SaveAs()
    {
        var name = PromptName?.Invoke("名前を付けて保存", CurrentLayoutName);
        // A null or blank reply cancels the save. Otherwise the trimmed name becomes current and
        // is saved under that name.
        if (string.IsNullOrWhiteSpace(name)) return;
        CurrentLayoutName = name.Trim();
        SaveCurrent();
    }

    private void DeleteCurrent()
    {
        if (!LayoutNames.Contains(CurrentLayoutName)) return;
        // When Confirm is null, the invoke yields null rather than false, so deletion proceeds
        // without asking.
        if (Confirm?.Invoke("レイアウト「" + CurrentLayoutName + "」を削除しますか？") == false) return;
        LayoutStore.Delete(CurrentLayoutName);
        // The deleted name remains current, so the command's CanExecute turns false once the list
        // reloads; the button learns of it only through CanExecuteChanged.
        ReloadLayoutList();
        DeleteLayoutCommand.RaiseCanExecuteChanged();
    }

    /// <summary>保存ボタン押下を知らせる。</summary>
    public event Action? SaveRequested;

    private static LayoutModel DefaultLayout()
    {
        static string Home(Environment.SpecialFolder f) => Environment.GetFolderPath(f);

        return new LayoutModel
        {
            Name = "既定",
            ColumnCount = 3,
            Panes = new List<PaneConfig>
            {
                new PaneConfig { Kind = PaneSourceKind.QuickAccess, Title = "クイック アクセス" },
                new PaneConfig { Kind = PaneSourceKind.Recent, Title = "最近使ったファイル" },
                new PaneConfig { Kind = PaneSourceKind.Path, Title = "デスクトップ", Path = Home(Environment.SpecialFolder.DesktopDirectory) },
                new PaneConfig { Kind = PaneSourceKind.Path, Title = "ダウンロード", Path = GetDownloads() },
                new PaneConfig { Kind = PaneSourceKind.Path, Title = "ドキュメント", Path = Home(Environment.SpecialFolder.MyDocuments) },
                new PaneConfig { Kind = PaneSourceKind.ThisPc, Title = "PC" },
            },
        };
    }

    private static string GetDownloads()
    {
        // Uses the Downloads folder under the user profile, or the profile itself when that folder
        // does not exist.
        var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        return Directory.Exists(p) ? p : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }
}
