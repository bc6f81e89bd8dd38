using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RenraLio.Tests;

/// <summary>
/// Points the user folders at a fresh temporary folder before the program's singletons are first
/// used, so no test writes into the real profile. On Linux, local application data comes from
/// XDG_DATA_HOME and the user profile from HOME.
/// </summary>
static class TestSetup
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "renralio-tests-" + Guid.NewGuid().ToString("N"));
    public static string DataDir => Path.Combine(Root, "data", "RenraLio");

    [ModuleInitializer]
    internal static void Init()
    {
        if (OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The tests run on Linux only: on Windows they would read and write the real user profile.");
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Directory.CreateDirectory(Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }

    /// <summary>
    /// Makes a new instance through the private constructor, which runs the real load code as a
    /// fresh start of the program does.
    /// </summary>
    public static T Fresh<T>() => (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;

    public static byte[] Fixture(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Fixtures", name));

    /// <summary>
    /// Points the download folder setting at a new empty folder and returns it.
    /// </summary>
    public static string NewDownloadFolder()
    {
        var folder = Path.Combine(Root, "downloads", Guid.NewGuid().ToString("N"));
        Services.AppDataService.Instance.Settings.DownloadFolder = folder;
        return folder;
    }
}
