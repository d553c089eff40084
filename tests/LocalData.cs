using System.Runtime.CompilerServices;
using Xunit;

// The tests share one local data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XtreamWindowsPlayer.Tests;

internal static class LocalData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dorbetec-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string AppFolder = Path.Combine(Root, "XtreamWindowsPlayer");

    // Runs before any class of the app is touched: their paths are read once, from the local data
    // folder, which .NET takes from XDG_DATA_HOME on Linux and gives as "" while it does not exist.
    [ModuleInitializer]
    internal static void PointAtTemporaryFolder()
    {
        Directory.CreateDirectory(AppFolder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }
}
