using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ExplorerGrid.Models;
using ExplorerGrid.ViewModels;
using Microsoft.Win32;

namespace ExplorerGrid;

public partial class MainWindow : Window
{
    private const string PaneFormat = "ExplorerGrid.Pane";

    private readonly MainViewModel _vm;
    private readonly List<ListView> _lists = new();
    private readonly Dictionary<GridViewColumn, string> _columnKeys = new();
    private Point? _dragStart;

    public MainWindow()
    {
        InitializeComponent();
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
        int rows = Math.Max(1, (_vm.Panes.Count + cols - 1) / cols);
        for (int c = 0; c < cols; c++)
        {
            if (c > 0) PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(_vm.ColumnWidths, cols, c) });
        }
        for (int r = 0; r < rows; r++)
        {
            if (r > 0) PaneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            PaneGrid.RowDefinitions.Add(new RowDefinition { Height = Star(_vm.RowHeights, rows, r) });
        }
        for (int c = 1; c < cols; c++)
            Place(new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Columns },
                0, 2 * c - 1, 2 * rows - 1, 1);
        for (int r = 1; r < rows; r++)
            Place(new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows },
                2 * r - 1, 0, 1, 2 * cols - 1);
        for (int i = 0; i < _vm.Panes.Count; i++)
            Place(BuildPane(_vm.Panes[i]), 2 * (i / cols), 2 * (i % cols), 1, 1);
    }

    // Stored sizes are used only when their count fits the grid; otherwise the parts are equal.
    private static GridLength Star(List<double>? sizes, int count, int index)
        => new(sizes?.Count == count ? sizes[index] : 1, GridUnitType.Star);

    private void Place(UIElement element, int row, int column, int rowSpan, int columnSpan)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetRowSpan(element, rowSpan);
        Grid.SetColumnSpan(element, columnSpan);
        PaneGrid.Children.Add(element);
    }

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
        var close = new Button { Content = "✕", Width = 24, Command = _vm.RemovePaneCommand, CommandParameter = pane, ToolTip = "ペインを閉じる" };
        DockPanel.SetDock(close, Dock.Right);
        var header = new DockPanel { Background = Brushes.Gainsboro, Height = 26, Cursor = Cursors.SizeAll };
        header.Children.Add(close);
        header.Children.Add(new TextBlock { Text = pane.Title, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        header.MouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(this);
        header.MouseMove += (_, e) => DragPane(header, pane, e);
        DockPanel.SetDock(header, Dock.Top);

        var list = new ListView { SelectionMode = SelectionMode.Extended, View = BuildView() };
        list.SetBinding(ItemsControl.ItemsSourceProperty, nameof(PaneViewModel.Items));
        _lists.Add(list);

        var root = new DockPanel { DataContext = pane, AllowDrop = true };
        root.Children.Add(header);
        root.Children.Add(list);
        root.Drop += (_, e) =>
        {
            if (e.Data.GetData(PaneFormat) is PaneViewModel from)
                _vm.MovePane(_vm.Panes.IndexOf(from), _vm.Panes.IndexOf(pane));
        };
        return new Border { BorderBrush = Brushes.Silver, BorderThickness = new Thickness(1), Child = root };
    }

    private void DragPane(FrameworkElement header, PaneViewModel pane, MouseEventArgs e)
    {
        // A press that began on the close button never set the start point, so it starts no drag.
        if (e.LeftButton != MouseButtonState.Pressed) { _dragStart = null; return; }
        if (_dragStart is not Point start) return;
        var delta = e.GetPosition(this) - start;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _dragStart = null;
        DragDrop.DoDragDrop(header, new DataObject(PaneFormat, pane), DragDropEffects.Move);
    }

    // ---- 詳細表示の列 ----

    private void RebuildColumns()
    {
        _columnKeys.Clear();
        foreach (var list in _lists) list.View = BuildView();
    }

    private GridView BuildView()
    {
        var view = new GridView { AllowsColumnReorder = false, ColumnHeaderContextMenu = BuildColumnMenu() };
        foreach (var def in _vm.VisibleColumns())
        {
            var column = new GridViewColumn { Header = def.Header, Width = _vm.ColumnWidth(def.Key), DisplayMemberBinding = CellBinding(def.Key) };
            _columnKeys[column] = def.Key;
            view.Columns.Add(column);
        }
        return view;
    }

    private ContextMenu BuildColumnMenu()
    {
        var menu = new ContextMenu();
        foreach (var def in ColumnCatalog.All)
        {
            var item = new MenuItem { Header = def.Header, IsCheckable = true, IsChecked = _vm.IsColumnVisible(def.Key) };
            item.Click += (_, _) => _vm.ToggleColumn(def.Key);
            menu.Items.Add(item);
        }
        return menu;
    }

    private static Binding CellBinding(string key) => key switch
    {
        "modified" => new Binding(nameof(FileItem.Modified)) { StringFormat = "yyyy/MM/dd HH:mm" },
        "created" => new Binding(nameof(FileItem.Created)) { StringFormat = "yyyy/MM/dd HH:mm" },
        "accessed" => new Binding(nameof(FileItem.Accessed)) { StringFormat = "yyyy/MM/dd HH:mm" },
        "size" => new Binding(nameof(FileItem.Size)) { StringFormat = "N0" },
        _ => new Binding(nameof(FileItem.Name)),
    };
}
