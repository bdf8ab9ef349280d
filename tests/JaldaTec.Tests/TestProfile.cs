using System.Runtime.CompilerServices;

namespace JaldaTec.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a temp folder for the whole test assembly, before
/// any test runs, so module caches, manifests and logs never land in the real profile.
/// </summary>
internal static class TestProfile
{
    /// <summary>
    /// A GUID per run keeps runs that overlap from sharing a profile.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "jaldatec-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Redirect()
    {
        // GetFolderPath without DoNotVerify answers "" for a folder that does not exist.
        Directory.CreateDirectory(Folder);
        // Set in the module initializer, so it is in place before any test code reads the data
        // folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Only IOException is ignored, so a file still held open cannot fail process exit.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        };
    }
}
