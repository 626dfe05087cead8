using System.Windows;

namespace ExplorerGrid;

public partial class App : Application
{
}
