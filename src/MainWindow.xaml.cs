using System.Windows;
using ExplorerGrid.ViewModels;
using Microsoft.Win32;

namespace ExplorerGrid;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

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
    }
}
