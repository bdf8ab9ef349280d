/*
 * Removes older JaldaTec package version folders that sit beside the running plugin's version
 * folder under a packages/8.0/jaldatec root. Run finds the running folder from the assembly
 * location and reads sibling folder names as versions through TryVersion. If any sibling is newer,
 * it logs a warning and deletes nothing. Otherwise it deletes each older sibling and starts a
 * hidden PowerShell script for after Rhino exits. Exceptions are caught and logged rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JaldaTec.Loader;

namespace JaldaTec.Host.Rhino;

internal static class PackageVersionCleanup
{
    public static void Run()
    {
        try
        {
            string? pluginDirectory = Path.GetDirectoryName(typeof(PackageVersionCleanup).Assembly.Location);
            if (string.IsNullOrWhiteSpace(pluginDirectory)) return;

            DirectoryInfo running = new(Path.GetFullPath(pluginDirectory));
            DirectoryInfo? root = running.Parent;
            // Nothing is touched unless the running folder's name parses as a version and its
            // parent is the package root.
            if (!IsJaldaTecPackageRoot(root) || !TryVersion(running.Name, out Version? runningVersion))
                return;

            List<DirectoryInfo> versions = root!.EnumerateDirectories()
                .Where(d => TryVersion(d.Name, out _))
                .ToList();
            bool newerExists = versions.Any(d => TryVersion(d.Name, out Version? version) && version > runningVersion);
            if (newerExists)
            {
                JaldaTecLog.Warn($"JaldaTec đang chạy từ bản cũ {running.Name}; giữ nguyên các thư mục Yak để Rhino nạp bản mới ở lần khởi động sau.");
                return;
            }

            List<string> pending = [];
            foreach (DirectoryInfo version in versions)
            {
                // Equal or newer versions are skipped, so the running folder is never deleted. For
                // example, running 1.4.0 removes 1.3.9 but keeps 1.4.0.
                if (!TryVersion(version.Name, out Version? candidateVersion) || candidateVersion >= runningVersion)
                    continue;
                // This guards against deleting any folder that is not directly under the root.
                if (!IsDirectChild(root, version)) continue;

                try
                {
                    version.Delete(recursive: true);
                    JaldaTecLog.Info($"Đã xoá gói JaldaTec cũ: {version.Name}");
                }
                catch (Exception ex)
                {
                    pending.Add(version.Name);
                    JaldaTecLog.Warn($"Chưa xoá được gói JaldaTec cũ {version.Name}: {ex.Message}");
                }
            }

            // The script is scheduled even when nothing is pending. It receives only the folder to
            // keep, not the pending names.
            ScheduleAfterRhinoExit(running.FullName);
            if (pending.Count > 0)
                JaldaTecLog.Info($"Sẽ dọn lại sau khi Rhino đóng: {string.Join(", ", pending)}");
        }
        catch (Exception ex)
        {
            JaldaTecLog.Warn($"Dọn phiên bản Yak cũ lỗi: {ex.Message}");
        }
    }

    private static void ScheduleAfterRhinoExit(string keepDirectory)
    {
        string script = Path.Combine(keepDirectory, "Resources", "cleanup-old-yak.ps1");
        // Both the script and the system PowerShell must exist, otherwise this returns silently.
        if (!File.Exists(script)) return;

        string powerShell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        if (!File.Exists(powerShell)) return;

        // The process handle is disposed at once, so Rhino does not wait on the script.
        Process.Start(new ProcessStartInfo
        {
            FileName = powerShell,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList =
            {
                "-NoProfile",
                "-NonInteractive",
                "-WindowStyle",
                "Hidden",
                "-ExecutionPolicy",
                "Bypass",
                "-File",
                script,
                "-RhinoProcessId",
                Environment.ProcessId.ToString(),
                "-KeepDirectory",
                keepDirectory,
            }
        })?.Dispose();
    }

    /// <summary>
    /// This matches case-insensitively on the last three path segments, which must be
    /// packages\8.0\jaldatec.
    /// </summary>
    private static bool IsJaldaTecPackageRoot(DirectoryInfo? root)
        => root != null
        && string.Equals(root.Name, "jaldatec", StringComparison.OrdinalIgnoreCase)
        && string.Equals(root.Parent?.Name, "8.0", StringComparison.OrdinalIgnoreCase)
        && string.Equals(root.Parent?.Parent?.Name, "packages", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trimming the trailing separator makes "C:\a\" and "C:\a" compare equal.
    /// </summary>
    private static bool IsDirectChild(DirectoryInfo root, DirectoryInfo child)
        => child.Parent != null
        && string.Equals(Path.GetFullPath(child.Parent.FullName).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(root.FullName).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    private static bool TryVersion(string? text, out Version version)
    {
        // Text from the first '-' or '+' onward is dropped, so "1.2.3-beta" becomes "1.2.3".
        // Version.TryParse needs at least major.minor, so "7" fails.
        string value = (text ?? "").Trim();
        int suffix = value.IndexOfAny(['-', '+']);
        if (suffix > 0) value = value[..suffix];
        return Version.TryParse(value, out version!);
    }
}
