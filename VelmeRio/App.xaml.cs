/*
 * Runs an unattended install of a PDF viewer when the process starts with a silent switch, and
 * reports the outcome through the process exit code. OnStartup scans the arguments and, on a
 * match, shuts down with the value returned by RunSilentInstall. RunSilentInstall extracts an
 * embedded zip into a folder under Program Files. It then calls the helpers in turn to write
 * per-user registry entries for PDF association, the default handler and the uninstall listing,
 * and to create the desktop and Start menu shortcuts. Each helper swallows its own errors, so a
 * failure inside a helper never changes the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace VelmeRio;

public partial class App : Application
{
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Check for silent mode: auto-install without UI
        bool silentMode = false;
        // Matching ignores case and stops at the first recognised switch; any other arguments are
        // ignored.
        foreach (var arg in e.Args)
        {
            if (arg.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("/verysilent", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("/quiet", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-silent", StringComparison.OrdinalIgnoreCase))
            {
                silentMode = true;
                break;
            }
        }

        if (silentMode)
        {
            var result = RunSilentInstall();
            // Exit with code:
            // 0 = Success
            // 5 = Access denied
            // 1638 = ERROR_PRODUCT_VERSION (already installed)
            // 112 = Out of disk space
            Shutdown(result);
            return;
        }
    }

    private int RunSilentInstall()
    {
        string installDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "ZalsaRix");

        string targetExe = Path.Combine(installDir, "ZalsaRix.exe");

        try
        {
            // An existing exe counts as already installed and returns 1638 before any folder, file
            // or registry entry is touched.
            if (File.Exists(targetExe))
                return 1638;

            Directory.CreateDirectory(installDir);

            // Extract AppFiles.zip from embedded resource
            var assembly = Assembly.GetExecutingAssembly();
            // The resource is matched by suffix, so any namespace prefix on the manifest name is
            // accepted. When none matches, the method returns 1 after the install folder has
            // already been created.
            string resName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("AppFiles.zip", StringComparison.OrdinalIgnoreCase)) ?? "";

            if (string.IsNullOrEmpty(resName)) return 1;

            using (var stream = assembly.GetManifestResourceStream(resName))
            using (var archive = new ZipArchive(stream!, ZipArchiveMode.Read))
            {
                // Entries with an empty Name are directory entries and are skipped. Each file
                // lands directly in installDir under its bare name, so the archive's folders are
                // flattened and a later entry with the same name overwrites an earlier one.
                foreach (var entry in archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)))
                {
                    string dest = Path.Combine(installDir, entry.Name);
                    entry.ExtractToFile(dest, true);
                }
            }

            // File association
            RegisterFileAssociationSilent(targetExe, installDir);
            // These helpers catch everything internally, so a registry or shortcut failure still
            // lets the install return 0.
            SetDefaultPdfAppSilent(targetExe, installDir);

            // Desktop shortcut
            string desktop = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "ZalsaRix.lnk");
            CreateShortcutSilent(desktop, targetExe, installDir);

            // Start menu shortcut
            string startMenu = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs", "ZalsaRix");
            // A failure here is not inside a helper, so it reaches the catches below and decides
            // the exit code.
            Directory.CreateDirectory(startMenu);
            CreateShortcutSilent(
                Path.Combine(startMenu, "ZalsaRix.lnk"),
                targetExe,
                installDir);

            // Uninstaller entry
            RegisterUninstallSilent(targetExe, installDir);

            // Notify Windows
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);

            return 0;
        }
        catch (IOException) when (DriveInfo.GetDrives()
            .FirstOrDefault(drive => drive.RootDirectory.FullName == Path.GetPathRoot(installDir))
            ?.AvailableFreeSpace < 300000000L)
        {
            // This catch applies only when the install drive has under 300,000,000 bytes free. For
            // example, an IOException with 200 MB free returns 112, while the same exception with
            // 10 GB free falls through to the general catch and returns 1. A drive that cannot be
            // matched yields null, which fails the comparison.
            return 112;
        }
        catch (UnauthorizedAccessException)
        {
            // An access failure anywhere in the try, such as writing under Program Files, returns
            // 5.
            return 5;
        }
        catch
        {
            return 1;
        }
    }

    private void RegisterFileAssociationSilent(string exePath, string installDir)
    {
        // The bundled .ico is used when extraction produced it; otherwise the icon falls back to
        // the first icon in the exe, index 0.
        string iconPath = Path.Combine(installDir, "desktop_logo_resized.ico");
        // A failure at any write skips the rest of this method without reporting it. All keys live
        // under HKEY_CURRENT_USER, so only the current user is affected.
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ZalsaRix.PDF");
            key?.SetValue("", "PDF Document (ZalsaRix)");
            key?.SetValue("FriendlyTypeName", "PDF Document (ZalsaRix)");
            using (var icon = key?.CreateSubKey("DefaultIcon"))
                icon?.SetValue("", File.Exists(iconPath) ? $"\"{iconPath}\",0" : $"\"{exePath}\",0");
            using (var cmd = key?.CreateSubKey(@"shell\open\command"))
                cmd?.SetValue("", $"\"{exePath}\" \"%1\"");
            using (var open = key?.CreateSubKey(@"shell\open"))
                open?.SetValue("FriendlyAppName", "ZalsaRix");

            using (var pdfKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                pdfKey?.SetValue("ZalsaRix.PDF", Array.Empty<byte>(), RegistryValueKind.None);

            using (var appKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\ZalsaRix.exe"))
            {
                appKey?.SetValue("FriendlyAppName", "ZalsaRix");
                using (var supported = appKey?.CreateSubKey(@"SupportedTypes"))
                    supported?.SetValue(".pdf", "");
                using (var cmd = appKey?.CreateSubKey(@"shell\open\command"))
                    cmd?.SetValue("", $"\"{exePath}\" \"%1\"");
            }
        }
        catch { }
    }

    private void SetDefaultPdfAppSilent(string exePath, string installDir)
    {
        // Register capabilities so Windows can recognize the application as a PDF handler.
        try
        {
            // The FileAssociations value and the .pdf default below must name the same ProgID,
            // ZalsaRix.PDF, that RegisterFileAssociationSilent creates.
            using var caps = Registry.CurrentUser.CreateSubKey(@"Software\ZalsaRix\Capabilities");
            caps?.SetValue("ApplicationDescription", "ZalsaRix - GPU Accelerated PDF Viewer");
            caps?.SetValue("ApplicationName", "ZalsaRix");
            using (var fa = caps?.CreateSubKey("FileAssociations"))
                fa?.SetValue(".pdf", "ZalsaRix.PDF");

            using (var reg = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
                reg?.SetValue("ZalsaRix", @"Software\ZalsaRix\Capabilities");

            // Set as default for .pdf
            using (var pdfKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf"))
                pdfKey?.SetValue("", "ZalsaRix.PDF");
        }
        catch { }
    }

    private void RegisterUninstallSilent(string exePath, string installDir)
    {
        try
        {
            string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalsaRix";
            using var key = Registry.CurrentUser.CreateSubKey(uninstallKey);
            key?.SetValue("DisplayName", "ZalsaRix");
            key?.SetValue("DisplayVersion", "0.1.1");
            key?.SetValue("Publisher", "Example Publisher");
            key?.SetValue("InstallLocation", installDir);
            key?.SetValue("DisplayIcon", $"\"{exePath}\",0");
            key?.SetValue("UninstallString", $"\"{exePath}\" --uninstall");
            key?.SetValue("URLInfoAbout", "https://www.publisher.example");
            key?.SetValue("URLUpdateInfo", "https://github.com/example-user/ZalsaRix");
            key?.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key?.SetValue("NoRepair", 1, RegistryValueKind.DWord);

            long totalSize = 0;
            // Directory.GetFiles is not recursive, which matches the flat extraction. The byte
            // total is divided by 1024 to give kilobytes, so 52,428,800 bytes stores 51200.
            foreach (string f in Directory.GetFiles(installDir))
                totalSize += new FileInfo(f).Length;
            key?.SetValue("EstimatedSize", (int)(totalSize / 1024), RegistryValueKind.DWord);
        }
        catch { }
    }

    private void CreateShortcutSilent(string shortcutPath, string targetPath, string workingDir)
    {
        try
        {
            // Single quotes are doubled because each path sits inside a PowerShell single-quoted
            // string, so C:\It's\a.lnk becomes 'C:\It''s\a.lnk'.
            var script = $@"
$ws = New-Object -ComObject WScript.Shell
$s = $ws.CreateShortcut('{shortcutPath.Replace("'", "''")}')
$s.TargetPath = '{targetPath.Replace("'", "''")}'
$s.WorkingDirectory = '{workingDir.Replace("'", "''")}'
$s.Description = 'ZalsaRix - PDF Viewer'
$s.Save()
";
            // Double quotes in the script are backslash-escaped so the whole script stays one
            // quoted -Command argument.
            var psi = new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -Command \"{script.Replace("\"", "\\\"")}\"");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            // Waits at most five seconds. If PowerShell takes longer, the method returns without
            // the shortcut being confirmed, and any failure is ignored.
            using (var p = Process.Start(psi)) p?.WaitForExit(5000);
        }
        catch { }
    }
}
