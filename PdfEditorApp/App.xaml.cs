/*
 * Handles process startup. When the first argument is --uninstall, it asks the user to confirm,
 * removes the per-user registry entries and shortcuts, schedules deletion of the install folder,
 * and then exits without opening a window. Otherwise it registers the file association if it is
 * missing and keeps the first argument as StartupFilePath when that argument names an existing
 * .pdf file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using PdfEditorApp.Class;

namespace PdfEditorApp
{
    public partial class App : Application
    {
        /// <summary>
        /// Null unless the first startup argument names an existing file ending in .pdf, compared
        /// case-insensitively; it is set only in OnStartup.
        /// </summary>
        public string? StartupFilePath { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // /uninstall kontrolü
            if (e.Args.Length > 0 && e.Args[0].Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
            {
                RunUninstall();
                // Exits with code 0 whether or not the user confirmed, and the return skips
                // association and argument handling.
                Shutdown(0);
                return;
            }

            ShutdownMode = ShutdownMode.OnLastWindowClose;

            // İlk açılışta dosya ilişkilendirmesi
            if (!FileAssociation.IsRegistered())
            {
                // Runs on every start until IsRegistered reports true.
                FileAssociation.Register();
            }

            // Komut satırı argümanını kontrol et (PDF dosyası ile açıldıysa)
            if (e.Args.Length > 0 && !string.IsNullOrWhiteSpace(e.Args[0]))
            {
                // Strips quote characters from both ends: a quoted argument for C:\Docs\a b.pdf
                // becomes C:\Docs\a b.pdf. Paths with another extension, such as C:\x.txt, leave
                // StartupFilePath null.
                var filePath = e.Args[0].Trim('"');
                if (File.Exists(filePath) && filePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    StartupFilePath = filePath;
                }
            }
        }

        private void RunUninstall()
        {
            var result = MessageBox.Show(
                "ZalsaRix uygulamasını kaldırmak istediğinize emin misiniz?\n\n" +
                "Are you sure you want to uninstall ZalsaRix?",
                "ZalsaRix",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Declining returns without touching anything; OnStartup still shuts the app down
            // afterwards.
            if (result != MessageBoxResult.Yes)
                return;

            // Removes the trailing separator that BaseDirectory ends with, so the folder path
            // placed inside the quoted rmdir argument does not end in a backslash.
            var appPath = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

            // The false arguments make each delete a no-op when the key or value is already gone;
            // key? handles a parent key that does not exist.
            try
            {
                // File association kayıtlarını kaldır
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\ZalsaRix.PDF", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\ZalsaRix", false);

                // Uninstall kaydını kaldır
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalsaRix", false);

                // Opens the key for writing and removes only this app's ProgId value, leaving
                // other programs listed for .pdf in place.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids", true))
                    key?.DeleteValue("ZalsaRix.PDF", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Applications\ZalsaRix.exe", false);

                // RegisteredApplications'dan kaldır
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
                    key?.DeleteValue("ZalsaRix", false);

                // Masaüstü kısayolunu sil
                var desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ZalsaRix.lnk");
                if (File.Exists(desktopShortcut))
                    File.Delete(desktopShortcut);

                // Start Menu kısayolunu sil
                var startMenuFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "ZalsaRix");
                // The Start menu folder is deleted recursively, including any other files inside
                // it.
                if (Directory.Exists(startMenuFolder))
                    Directory.Delete(startMenuFolder, true);

                // Uygulama klasörünü sil
                var psi = new ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{appPath}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // The success message is shown before the folder deletion has been launched; if it
                // has not yet run, the install folder still exists at this point.
                MessageBox.Show(
                    "ZalsaRix başarıyla kaldırıldı.\n\nZalsaRix has been successfully uninstalled.",
                    "ZalsaRix",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Mesaj kapandıktan sonra başlat: uygulama 2 saniye içinde kapanır, klasör kilitli kalmaz
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining steps: deletions already done stay done, and
                // the folder deletion is never launched.
                MessageBox.Show(
                    "Kaldırma sırasında hata oluştu:\n" + ex.Message,
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
