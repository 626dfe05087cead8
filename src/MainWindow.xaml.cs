/*
 * Builds the window's grid of file panes from a MainViewModel and rebuilds it whenever the view
 * model raises LayoutChanged or ColumnsChanged. Each pane is a header over a ListView in details
 * view. The header can be dragged to reorder panes and has a close button. The list starts file
 * drags, accepts file drops, handles F2 and Delete, and opens the shell's context menu. Before a
 * save, SaveRequested makes the window copy its measured splitter sizes and resized column widths
 * into the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ExplorerGrid.Models;
using ExplorerGrid.Services;
using ExplorerGrid.ViewModels;
using Microsoft.Win32;

namespace ExplorerGrid;

public partial class MainWindow : Window
{
    /// <summary>
    /// Data format that marks a drag as a pane reorder rather than a file drag; Drop checks it
    /// before looking for files.
    /// </summary>
    private const string PaneFormat = "ExplorerGrid.Pane";

    private readonly MainViewModel _vm;
    /// <summary>
    /// Every ListView in the current grid, so RebuildColumns can give each one a new view; emptied
    /// on each RebuildGrid.
    /// </summary>
    private readonly List<ListView> _lists = new();
    /// <summary>
    /// Maps each live GridViewColumn to its catalog key, so StoreSizes can tell which setting a
    /// width belongs to; refilled as views are built.
    /// </summary>
    private readonly Dictionary<GridViewColumn, string> _columnKeys = new();
    private readonly ShellContextMenu _shellMenu = new();
    /// <summary>
    /// Window-relative point of the press that may start a drag, shared by pane headers and lists;
    /// null when no drag may start.
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// Selected item whose plain press was swallowed so a multi-selection survives for dragging;
    /// set on press and read on release.
    /// </summary>
    private ListViewItem? _heldItem;

    public MainWindow()
    {
        InitializeComponent();
        // The view model asks for a folder, a layout name or a yes/no answer through these
        // callbacks, each shown owned by this window.
        _vm = new MainViewModel
        {
            PickFolder = () =>
            {
                var dialog = new OpenFolderDialog();
                return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
            },
            PromptName = (title, current) =>
            {
                var dialog = new InputDialog(title, "レイアウト名:", current) { Owner = this };
                return dialog.ShowDialog() == true ? dialog.InputText : null;
            },
            Confirm = message =>
                MessageBox.Show(this, message, "確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes,
        };
        DataContext = _vm;
        // Layout changes rebuild the whole grid, column changes only swap the list views, and a
        // save first pulls sizes from the grid.
        _vm.LayoutChanged += RebuildGrid;
        _vm.ColumnsChanged += RebuildColumns;
        _vm.SaveRequested += StoreSizes;
        // The view model loaded its first layout before these handlers were attached.
        RebuildGrid();
    }

    // ---- ペインの格子 ----

    private void RebuildGrid()
    {
        PaneGrid.Children.Clear();
        PaneGrid.ColumnDefinitions.Clear();
        PaneGrid.RowDefinitions.Clear();
        _lists.Clear();
        _columnKeys.Clear();

        // Pane columns and rows sit at even indexes, splitters at the odd ones between them.
        int cols = _vm.ColumnCount;
        // Ceiling division with at least one row: 7 panes in 3 columns gives (7 + 2) / 3 = 3 rows,
        // and no panes still gives 1.
        int rows = Math.Max(1, (_vm.Panes.Count + cols - 1) / cols);
        for (int c = 0; c < cols; c++)
        {
            // An auto-sized splitter column goes before every pane column but the first, so 3 pane
            // columns occupy definitions 0 to 4 as pane, splitter, pane, splitter, pane.
            if (c > 0) PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(_vm.ColumnWidths, cols, c) });
        }
        for (int r = 0; r < rows; r++)
        {
            if (r > 0) PaneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = Star(_vm.RowHeights, rows, r) });
        }
        // Each vertical splitter sits at odd column 2c - 1 and spans all 2 * rows - 1 grid rows;
        // the horizontal ones below mirror this across the columns.
        for (int c = 1; c < cols; c++)
            Place(new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Columns },
                0, 2 * c - 1, 2 * rows - 1, 1);
        for (int r = 1; r < rows; r++)
            Place(new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows },
                2 * r - 1, 0, 1, 2 * cols - 1);
        // Pane i goes to row 2 * (i / cols) and column 2 * (i % cols); with 3 columns, pane 4
        // lands at row 2, column 2.
        for (int i = 0; i < _vm.Panes.Count; i++)
            Place(BuildPane(_vm.Panes[i]), 2 * (i / cols), 2 * (i % cols), 1, 1);
    }

    // Stored sizes are used only when their count fits the grid; otherwise the parts are equal.
    private static GridLength Star(List<double>? sizes, int count, int index)
        => new(sizes?.Count == count ? sizes[index] : 1, GridUnitType.Star);

    /// <summary>
    /// Sets the grid position and span on the element, then adds it to PaneGrid.
    /// </summary>
    private void Place(UIElement element, int row, int column, int rowSpan, int columnSpan)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetRowSpan(element, rowSpan);
        Grid.SetColumnSpan(element, columnSpan);
        PaneGrid.Children.Add(element);
    }

    /// <summary>
    /// Keeps only the even definitions, the panes, dropping the splitters; the pixel sizes become
    /// star weights on the next rebuild, so the proportions are kept.
    /// </summary>
    private void StoreSizes()
    {
        _vm.ColumnWidths = PaneGrid.ColumnDefinitions.Where((_, i) => i % 2 == 0).Select(d => d.ActualWidth).ToList();
        _vm.RowHeights = PaneGrid.RowDefinitions.Where((_, i) => i % 2 == 0).Select(d => d.ActualHeight).ToList();
        // Every list shows the same columns, so only widths that differ from the stored ones were
        // dragged; they are picked before any is written.
        var dragged = _columnKeys.Where(p => Math.Abs(p.Key.Width - _vm.ColumnWidth(p.Value)) > 0.5).ToList();
        foreach (var (column, key) in dragged)
            _vm.SetColumnWidth(key, column.Width);
    }

    // ---- ペイン ----

    private FrameworkElement BuildPane(PaneViewModel pane)
    {
        // The pane itself is the command parameter, so RemovePaneCommand knows which pane to
        // close.
        var close = new Button { Content = "✕", Width = 24, Command = _vm.RemovePaneCommand, CommandParameter = pane, ToolTip = "ペインを閉じる" };
        DockPanel.SetDock(close, Dock.Right);
        var header = new DockPanel { Background = Brushes.Gainsboro, Height = 26, Cursor = Cursors.SizeAll };
        header.Children.Add(close);
        header.Children.Add(new TextBlock { Text = pane.Title, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        // Records where a press on the header began, for the pane drag in the MouseMove handler
        // below.
        header.MouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(this);
        // A press that began on the close button never set the start point, so it starts no drag.
        header.MouseMove += (_, e) =>
        {
            // The drag carries the PaneViewModel under PaneFormat; the Drop handler of the target
            // pane turns it into a MovePane call.
            if (DragBegins(e))
                DragDrop.DoDragDrop(header, new DataObject(PaneFormat, pane), DragDropEffects.Move);
        };
        DockPanel.SetDock(header, Dock.Top);

        // Each list gets a fresh view built from the currently visible columns, which also
        // registers its columns in _columnKeys.
        var list = new ListView { SelectionMode = SelectionMode.Extended, View = BuildView() };
        // The path resolves against the pane, which the root panel below sets as the DataContext.
        list.SetBinding(ItemsControl.ItemsSourceProperty, nameof(PaneViewModel.Items));
        // Only a press on an item may start a file drag, not one on a header or the scroll bar.
        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Walks up from the clicked element; null means the press was on a header, the scroll
            // bar or empty space.
            var item = Ancestor<ListViewItem>(e.OriginalSource);
            _dragStart = item != null ? e.GetPosition(this) : null;
            // The list would reduce the selection to the pressed item, so a plain press on a selected
            // item is held back until the button comes up without a drag.
            _heldItem = item is { IsSelected: true } && Keyboard.Modifiers == ModifierKeys.None ? item : null;
            // Marking the press handled keeps the ListView from collapsing the selection to the
            // pressed item.
            e.Handled = _heldItem != null;
        };
        list.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // A null start point here means DragBegins already started a drag, so the selection is
            // left whole; nothing to do either when no item was held.
            if (_heldItem == null || _dragStart == null) return;
            // Does what the swallowed click would have done: select only the pressed item and
            // focus it.
            list.SelectedItem = _heldItem.DataContext;
            _heldItem.Focus();
        };
        list.MouseMove += (_, e) =>
        {
            // The selected files go out as FileDrop with both copy and move allowed; the target
            // chooses.
            if (DragBegins(e) && SelectedPaths(list) is { Count: > 0 } paths)
                DragDrop.DoDragDrop(list, new DataObject(DataFormats.FileDrop, paths.ToArray()), DragDropEffects.Copy | DragDropEffects.Move);
        };
        // F2 and Delete are handled in OnListKey, and a right click opens the shell menu for the
        // items or the folder.
        list.KeyDown += (_, e) => OnListKey(list, e);
        list.MouseRightButtonUp += (_, e) => ShowShellMenu(list, pane, e);
        _lists.Add(list);

        // Drops are accepted on the whole pane, header included, so a pane can be dropped onto
        // another pane's header.
        var root = new DockPanel { DataContext = pane, AllowDrop = true };
        root.Children.Add(header);
        root.Children.Add(list);
        root.DragOver += (_, e) =>
        {
            // A pane drag carries no FileDrop and keeps the default effects.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // Only a folder pane has a place to put files.
            e.Effects = pane.Source.Kind != PaneSourceKind.Path ? DragDropEffects.None
                : (e.KeyStates & DragDropKeyStates.ShiftKey) != 0 ? DragDropEffects.Move : DragDropEffects.Copy;
            e.Handled = true;
        };
        root.Drop += async (_, e) =>
        {
            // Reorders by moving the dragged pane to the index of the pane it was dropped on.
            if (e.Data.GetData(PaneFormat) is PaneViewModel from)
                _vm.MovePane(_vm.Panes.IndexOf(from), _vm.Panes.IndexOf(pane));
            else if (pane.Source.Kind == PaneSourceKind.Path && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                // Shift held at drop time moves the files; otherwise they are copied, matching the
                // effect shown during DragOver.
                bool move = (e.KeyStates & DragDropKeyStates.ShiftKey) != 0;
                // Every pane is refreshed, since the files may have left another pane as well as
                // arriving in this one.
                if (await FileOpsService.CopyOrMoveAsync(paths, pane.Source.Path!, move, Hwnd))
                    _vm.RefreshAll();
            }
        };
        return new Border { BorderBrush = Brushes.Silver, BorderThickness = new Thickness(1), Child = root };
    }

    /// <summary>左ボタンを押したまま、ドラッグとみなす距離まで動いたら true。</summary>
    private bool DragBegins(MouseEventArgs e)
    {
        // A released button clears the start point, so a later move without a new press cannot
        // start a drag.
        if (e.LeftButton != MouseButtonState.Pressed) { _dragStart = null; return false; }
        if (_dragStart is not Point start) return false;
        var delta = e.GetPosition(this) - start;
        // No drag while the movement stays under the system thresholds on both axes; passing
        // either one starts it.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return false;
        // Clearing the start point lets each press start at most one DoDragDrop.
        _dragStart = null;
        return true;
    }

    // ---- ファイル操作とシェルのメニュー ----

    private nint Hwnd => new WindowInteropHelper(this).Handle;

    /// <summary>
    /// Items of every list are FileItem objects from the pane's Items, so the cast holds.
    /// </summary>
    private static List<string> SelectedPaths(ListView list)
        => list.SelectedItems.Cast<FileItem>().Select(i => i.FullPath).ToList();

    private void OnListKey(ListView list, KeyEventArgs e)
    {
        // Rename needs exactly one selected item; the dialog starts with its current name.
        if (e.Key == Key.F2 && list.SelectedItems.Count == 1 && list.SelectedItem is FileItem item)
        {
            var dialog = new InputDialog("名前の変更", "新しい名前:", item.Name) { Owner = this };
            if (dialog.ShowDialog() == true && FileOpsService.Rename(item.FullPath, dialog.InputText, Hwnd))
                _vm.RefreshAll();
        }
        else if (e.Key == Key.Delete && SelectedPaths(list) is { Count: > 0 } paths)
        {
            // Del sends the items to the recycle bin; Shift+Del deletes them for good.
            if (FileOpsService.Delete(paths, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), Hwnd))
                _vm.RefreshAll();
        }
        else return;
        // Only F2 or Delete acting marks the key handled; any other key returned above and keeps
        // its normal handling.
        e.Handled = true;
    }

    private void ShowShellMenu(ListView list, PaneViewModel pane, MouseButtonEventArgs e)
    {
        // The column header keeps its menu of columns, and the scroll bar its own.
        if (Ancestor<GridViewColumnHeader>(e.OriginalSource) != null || Ancestor<ScrollBar>(e.OriginalSource) != null) return;
        // The shell menu needs the window's Win32 source; there is none before the window is
        // shown.
        if (PresentationSource.FromVisual(this) is not HwndSource source) return;
        // Screen coordinates, truncated to whole pixels for the menu position.
        var at = list.PointToScreen(e.GetPosition(list));
        // Shift asks the shell menu for its extended form.
        bool extended = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // A click on an item opens the menu for every selected path, a click on empty space in a
        // folder pane the menu for that folder; special panes get no menu.
        if (Ancestor<ListViewItem>(e.OriginalSource) != null)
            _shellMenu.ShowForItems(SelectedPaths(list), source, (int)at.X, (int)at.Y, extended);
        else if (pane.Source.Kind == PaneSourceKind.Path)
            _shellMenu.ShowForBackground(pane.Source.Path!, source, (int)at.X, (int)at.Y, extended);
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// Returns the first T found from the source itself upward, or null when neither tree has one.
    /// </summary>
    private static T? Ancestor<T>(object source) where T : DependencyObject
    {
        // Text runs are not visuals, so their parent is found in the logical tree.
        for (var d = source as DependencyObject; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is T found) return found;
        return null;
    }

    // ---- 詳細表示の列 ----

    private void RebuildColumns()
    {
        // New views register their columns again, so old entries would only point at discarded
        // columns.
        _columnKeys.Clear();
        foreach (var list in _lists) list.View = BuildView();
    }

    private GridView BuildView()
    {
        // Column order is fixed; right-clicking a header offers the column menu built below.
        var view = new GridView { AllowsColumnReorder = false, ColumnHeaderContextMenu = BuildColumnMenu() };
        foreach (var def in _vm.VisibleColumns())
        {
            // Width comes from the view model's setting for this key, and the cell binding from
            // the key.
            var column = new GridViewColumn { Header = def.Header, Width = _vm.ColumnWidth(def.Key), DisplayMemberBinding = CellBinding(def.Key) };
            _columnKeys[column] = def.Key;
            view.Columns.Add(column);
        }
        return view;
    }

    private ContextMenu BuildColumnMenu()
    {
        var menu = new ContextMenu();
        // Lists every catalog column with a check mark for the visible ones; a click toggles that
        // column in the view model.
        foreach (var def in ColumnCatalog.All)
        {
            var item = new MenuItem { Header = def.Header, IsCheckable = true, IsChecked = _vm.IsColumnVisible(def.Key) };
            item.Click += (_, _) => _vm.ToggleColumn(def.Key);
            menu.Items.Add(item);
        }
        return menu;
    }

    private const string DateFormat = "yyyy/MM/dd HH:mm";

    /// <summary>
    /// Unknown keys, "name" included, show the Name. Sizes use "N0", so 1234567 shows with group
    /// separators, as "1,234,567" in an English culture.
    /// </summary>
    private static Binding CellBinding(string key) => key switch
    {
        "modified" => new Binding(nameof(FileItem.Modified)) { StringFormat = DateFormat },
        "created" => new Binding(nameof(FileItem.Created)) { StringFormat = DateFormat },
        "accessed" => new Binding(nameof(FileItem.Accessed)) { StringFormat = DateFormat },
        "size" => new Binding(nameof(FileItem.Size)) { StringFormat = "N0" },
        _ => new Binding(nameof(FileItem.Name)),
    };
}
