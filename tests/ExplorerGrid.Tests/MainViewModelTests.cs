/*
 * Runs MainViewModel without a window: dialog callbacks become lambdas, and StoreTest gives each
 * test an empty layout store in a temporary folder. The tests cover the default and restored
 * layout, folder listings, the grid reshaping rules, refresh and file watching, saving, switching
 * and deleting named layouts, and column choices.
 */
using ExplorerGrid.Models;
using ExplorerGrid.Services;
using ExplorerGrid.ViewModels;
using Xunit;

namespace ExplorerGrid.Tests;

public class MainViewModelTests : StoreTest
{
    /// <summary>
    /// Adds one folder pane by making the folder picker return the given path.
    /// </summary>
    private static MainViewModel WithFolder(string path)
    {
        var vm = new MainViewModel { PickFolder = () => path };
        vm.AddFolderPaneCommand.Execute(null);
        return vm;
    }

    /// <summary>
    /// Polls every 50 ms for up to 100 tries, about five seconds, because the watcher's reload is
    /// posted and runs later.
    /// </summary>
    private static async Task<bool> Shows(PaneViewModel pane, string name)
    {
        for (var i = 0; i < 100 && !pane.Items.Any(x => x.Name == name); i++)
            await Task.Delay(50);
        return pane.Items.Any(x => x.Name == name);
    }

    [Fact]
    public void StartOpensDefaultThenLastSavedLayout()
    {
        var vm = new MainViewModel();
        Assert.Equal("既定", vm.CurrentLayoutName);
        Assert.Equal(6, vm.Panes.Count);
        Assert.Equal(3, vm.ColumnCount);
        Assert.Equal(new[] { "クイック アクセス", "最近使ったファイル" }, vm.Panes.Take(2).Select(p => p.Title));

        var folder = NewFolder();
        vm = WithFolder(folder);
        vm.ColumnCount = 2;
        // The handler supplies sizes when the save raises SaveRequested, as MainWindow.StoreSizes
        // does.
        vm.SaveRequested += () => { vm.ColumnWidths = new() { 1, 2 }; vm.RowHeights = new() { 3, 4, 5, 6 }; };
        vm.SaveLayoutCommand.Execute(null);

        var again = new MainViewModel();
        Assert.Equal("既定", again.CurrentLayoutName);
        Assert.Equal("既定", again.SelectedLayoutName);
        // The six default panes plus the added folder, read back from the layout saved under the
        // default name.
        Assert.Equal(7, again.Panes.Count);
        Assert.Equal(folder, again.Panes[6].Source.Path);
        Assert.Equal(Path.GetFileName(folder), again.Panes[6].Title);
        Assert.Equal(2, again.ColumnCount);
        Assert.Equal(new double[] { 1, 2 }, again.ColumnWidths);
        Assert.Equal(new double[] { 3, 4, 5, 6 }, again.RowHeights);
        Assert.Equal(new[] { "name", "modified", "size" }, again.VisibleColumns().Select(c => c.Key));
    }

    [Fact]
    public void UnreadableLastLayoutFallsBackToDefault()
    {
        var vm = new MainViewModel();
        vm.ColumnCount = 5;
        vm.SaveLayoutCommand.Execute(null);
        // Writes text that is not valid JSON over a layout file; Load catches the JsonException
        // and returns null, and a new view model starts with three columns, not five.
        File.WriteAllText(Path.Combine(ConfigHome, "ExplorerGrid", "layouts", "%E6%97%A2%E5%AE%9A.json"), "{ broken");

        Assert.Null(LayoutStore.Load("既定"));
        Assert.Equal(3, new MainViewModel().ColumnCount);
    }

    [Fact]
    public void FolderPaneListsFoldersFirstWithoutHidden()
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        // The dot-named file must be left out and folders must come first; size 1 is the single
        // byte written.
        File.WriteAllText(Path.Combine(folder, ".hidden"), "h");
        Directory.CreateDirectory(Path.Combine(folder, "z"));

        var pane = WithFolder(folder).Panes.Last();

        Assert.Equal(new[] { "z", "a.txt" }, pane.Items.Select(i => i.Name));
        Assert.Equal(new[] { FileItemKind.Folder, FileItemKind.File }, pane.Items.Select(i => i.Kind));
        Assert.Equal(1, pane.Items[1].Size);
    }

    [Fact]
    public void MissingFolderListsNothingAndPcListsDrives()
    {
        // A folder that does not exist still makes a pane, just with no items.
        var vm = WithFolder(Path.Combine(NewFolder(), "gone"));
        Assert.Empty(vm.Panes.Last().Items);

        vm.AddThisPcPaneCommand.Execute(null);
        var pc = vm.Panes.Last();
        Assert.Equal("PC", pc.Title);
        Assert.Contains(pc.Items, i => i.Kind == FileItemKind.Drive && i.FullPath == "/");
    }

    [Fact]
    public void RemoveMoveAndColumnCountReshapeTheGrid()
    {
        var vm = new MainViewModel();
        var changes = 0;
        vm.LayoutChanged += () => changes++;
        var first = vm.Panes[0];

        vm.RemovePaneCommand.Execute(vm.Panes[1]);
        Assert.Equal(5, vm.Panes.Count);

        // A target index past the end places the pane last, at index 4 of the five left.
        vm.MovePane(0, 99);
        Assert.Same(first, vm.Panes[4]);

        vm.ColumnWidths = new() { 1, 1, 1 };
        vm.RowHeights = new() { 1, 1 };
        // The count is clamped between one and MaxColumns, and a change drops the stored widths
        // and heights.
        vm.ColumnCount = 0;
        Assert.Equal(1, vm.ColumnCount);
        Assert.Null(vm.ColumnWidths);
        Assert.Null(vm.RowHeights);
        vm.ColumnCount = 9;
        Assert.Equal(MainViewModel.MaxColumns, vm.ColumnCount);
        // Four LayoutChanged events: the removal, the move and the two count changes.
        Assert.Equal(4, changes);
    }

    [Fact]
    public async Task RefreshAndWatchShowNewFiles()
    {
        var folder = NewFolder();
        var vm = WithFolder(folder);
        var pane = vm.Panes.Last();
        // With its watcher stopped, the pane can only learn of the new file through the explicit
        // refresh.
        pane.Dispose();

        File.WriteAllText(Path.Combine(folder, "refreshed.txt"), "");
        vm.RefreshAllCommand.Execute(null);
        Assert.Contains(pane.Items, i => i.Name == "refreshed.txt");

        var watched = WithFolder(folder).Panes.Last();
        File.WriteAllText(Path.Combine(folder, "watched.txt"), "");
        Assert.True(await Shows(watched, "watched.txt"));
        watched.Dispose();
    }

    [Fact]
    public void SaveAsSelectAndDeleteLayouts()
    {
        // The returned name is padded with spaces and contains a slash; it comes back trimmed, and
        // the slash survives because LayoutStore escapes file names.
        var vm = new MainViewModel { PromptName = (_, current) => "  作業/2024 " };
        vm.SaveAsLayoutCommand.Execute(null);
        Assert.Equal("作業/2024", vm.CurrentLayoutName);
        Assert.Equal(new[] { "作業/2024" }, vm.LayoutNames);
        Assert.Equal("作業/2024", LayoutStore.LoadLastActiveName());

        vm.PromptName = (_, _) => "二";
        vm.ColumnCount = 4;
        vm.SaveAsLayoutCommand.Execute(null);
        // Selecting a saved name loads it, bringing back its three columns.
        vm.SelectedLayoutName = "作業/2024";
        Assert.Equal("作業/2024", vm.CurrentLayoutName);
        Assert.Equal(3, vm.ColumnCount);

        // While Confirm answers no, the layout stays.
        vm.Confirm = _ => false;
        Assert.True(vm.DeleteLayoutCommand.CanExecute(null));
        vm.DeleteLayoutCommand.Execute(null);
        Assert.Contains("作業/2024", vm.LayoutNames);

        var raised = false;
        vm.DeleteLayoutCommand.CanExecuteChanged += (_, _) => raised = true;
        vm.Confirm = _ => true;
        vm.DeleteLayoutCommand.Execute(null);
        Assert.Equal(new[] { "二" }, vm.LayoutNames);
        Assert.Null(LayoutStore.Load("作業/2024"));
        Assert.True(raised);
        // The command announces the change and can no longer run once the layout is gone.
        Assert.False(vm.DeleteLayoutCommand.CanExecute(null));
    }

    [Fact]
    public void ColumnChoicesSurviveSaveAndLoad()
    {
        var vm = new MainViewModel();
        // Hides size and shows created; afterwards name's saved width and size's default width
        // must both come back.
        vm.ToggleColumn("size");
        vm.ToggleColumn("created");
        vm.SaveRequested += () => vm.SetColumnWidth("name", 321);
        vm.SaveLayoutCommand.Execute(null);

        var again = new MainViewModel();
        Assert.Equal(new[] { "name", "modified", "created" }, again.VisibleColumns().Select(c => c.Key));
        Assert.False(again.IsColumnVisible("size"));
        Assert.Equal(321, again.ColumnWidth("name"));
        Assert.Equal(90, again.ColumnWidth("size"));
    }
}
