using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ExplorerGrid.Tests;

/// <summary>
/// Points ApplicationData at a temporary folder before any test runs, so the real user's layouts
/// are never read or written, and gives every test an empty store.
/// </summary>
public abstract class StoreTest
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "explorergrid-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void PointSettingsAtTemp()
    {
        // GetFolderPath returns "" for a folder that does not exist, so it is made first.
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    protected StoreTest()
    {
        var store = Path.Combine(ConfigHome, "ExplorerGrid");
        if (Directory.Exists(store)) Directory.Delete(store, true);
    }

    protected static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "explorergrid-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
