/*
 * Registers the running executable as a handler for .pdf files under HKEY_CURRENT_USER only, which
 * needs no administrator rights, and checks whether the stored open command still points at this
 * executable.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace PdfEditorApp.Class
{
    /// <summary>.pdf dosyalarını bu ZalsaRix.exe ile açar: kurulumun yazdığı HKCU kayıtları.</summary>
    internal static class FileAssociation
    {
        private const string ProgId = "ZalsaRix.PDF";

        /// <summary>
        /// ProcessPath can be null, so the path falls back to ZalsaRix.exe in the application
        /// folder.
        /// </summary>
        private static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ZalsaRix.exe");

        /// <summary>
        /// Both the executable and %1 are quoted so that paths containing spaces reach the program
        /// as single arguments.
        /// </summary>
        private static string OpenCommand => $"\"{ExePath}\" \"%1\"";

        public static bool IsRegistered()
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProgId}\shell\open\command");
            // True only when the stored command equals the current one, ignoring case; moving the
            // executable makes it false until Register runs again.
            return string.Equals(key?.GetValue("") as string, OpenCommand, StringComparison.OrdinalIgnoreCase);
        }

        public static void Register()
        {
            string iconPath = Path.Combine(AppContext.BaseDirectory, "desktop_logo_resized.ico");
            // Any registry failure is swallowed, so Register reports nothing; IsRegistered is the
            // way to check the result.
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}"))
                {
                    key.SetValue("", "PDF Document (ZalsaRix)");
                    key.SetValue("FriendlyTypeName", "PDF Document (ZalsaRix)");
                    using (var icon = key.CreateSubKey("DefaultIcon"))
                        icon.SetValue("", File.Exists(iconPath) ? $"\"{iconPath}\",0" : $"\"{ExePath}\",0");
                    using (var command = key.CreateSubKey(@"shell\open\command"))
                        command.SetValue("", OpenCommand);
                    using (var open = key.CreateSubKey(@"shell\open"))
                        open.SetValue("FriendlyAppName", "ZalsaRix");
                }

                using (var progids = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                    progids.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);

                using (var app = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\ZalsaRix.exe"))
                {
                    app.SetValue("FriendlyAppName", "ZalsaRix");
                    using (var supported = app.CreateSubKey("SupportedTypes"))
                        supported.SetValue(".pdf", "");
                    using (var command = app.CreateSubKey(@"shell\open\command"))
                        command.SetValue("", OpenCommand);
                }
            }
            catch { }
        }
    }
}
