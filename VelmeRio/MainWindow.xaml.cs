/*
 * Runs a five-page WPF setup wizard that installs the viewer for the current user. It extracts
 * files from a ZIP embedded in this assembly, writes per-user registry keys for the PDF file
 * association and the uninstall entry, and creates shortcuts through PowerShell. Navigation goes
 * through ShowPage, which records _currentPage and then calls UpdateButtons, so the button state
 * always follows the visible page. Every visible string comes from L, which picks Turkish or
 * English from _isTurkish. Changing the language therefore means rerunning ApplyLanguage and
 * UpdateButtons. Install steps run on the UI thread, and short awaited delays let the progress bar
 * repaint between them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace VelmeRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Turkish is the starting language. L reads this flag at each call, so it must be updated
        /// before ApplyLanguage runs.
        /// </summary>
        private bool _isTurkish = true;
        /// <summary>
        /// Index into _pages. UpdateButtons and Next_Click treat 0 to 4 as welcome, license, path,
        /// installing and finished.
        /// </summary>
        private int _currentPage = 0;
        /// <summary>
        /// Filled once in the constructor. The order of the grids must match the page indexes used
        /// in UpdateButtons and Next_Click.
        /// </summary>
        private readonly Grid[] _pages;
        /// <summary>
        /// Count of wizard pages, matching the five grids placed in _pages.
        /// </summary>
        private const int TotalPages = 5;

        // Windows Shell notification for file association
        [DllImport("shell32.dll")] private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);
        
        // SHCNE_ASSOCCHANGED — Windows file extension değiştiğini bildirir
        // Bu olmadan Explorer icon cache yenilenmez

        public MainWindow()
        {
            // Named controls are assigned only after InitializeComponent, so every control access
            // in the constructor must come after this call.
            InitializeComponent();
            // Array position is the page index, so reordering these grids changes which page each
            // numbered case in UpdateButtons and Next_Click controls.
            _pages = new[] { PageWelcome, PageLicense, PagePath, PageInstalling, PageFinished };

            // Default install path
            InstallPathBox.Text = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "ZalsaRix");

            // License text
            LicenseText.Text = GetLicenseText();

            // Drag to move
            MouseLeftButtonDown += (s, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };

            // Both calls are needed at startup because ApplyLanguage sets the static labels, while
            // the Next button text comes from UpdateButtons.
            ApplyLanguage();
            UpdateButtons();
        }

        /// <summary>
        /// Returns the first argument when Turkish is active and the second otherwise. A value
        /// produced here does not change later, so callers must run again after a language switch.
        /// </summary>
        private string L(string tr, string en) => _isTurkish ? tr : en;

        /// <summary>
        /// Handler for the language choice. Only the Turkish option is checked; any other state
        /// falls back to English.
        /// </summary>
        private void Lang_Changed(object sender, RoutedEventArgs e)
        {
            // Checked events can fire while the XAML is still loading. Returning until the window
            // is loaded keeps this handler from running before the constructor has set up the page
            // array and texts.
            if (!IsLoaded) return;
            _isTurkish = LangTR.IsChecked == true;
            ApplyLanguage();
            UpdateButtons();
        }

        /// <summary>
        /// Rewrites the text of every static label and checkbox in the current language. Button
        /// captions that depend on the page are left to UpdateButtons.
        /// </summary>
        private void ApplyLanguage()
        {
            Title = L("ZalsaRix Kurulum", "ZalsaRix Setup");
            WelcomeTitle1.Text = L("ZalsaRix Kurulumuna", "Welcome to ZalsaRix");
            WelcomeTitle2.Text = L("Hoş Geldiniz", "Setup Wizard");
            WelcomeDesc.Text = L(
                "Bu sihirbaz ZalsaRix uygulamasını bilgisayarınıza kuracaktır. Devam etmek için 'İleri' butonuna tıklayın.",
                "This wizard will install ZalsaRix on your computer. Click 'Next' to continue.");

            LicenseTitle.Text = L("Lisans Sözleşmesi", "License Agreement");
            LicenseSubtitle.Text = L("Lütfen aşağıdaki lisans sözleşmesini okuyunuz.", "Please read the following license agreement.");
            AcceptLicenseCheck.Content = L("Lisans sözleşmesini kabul ediyorum", "I accept the license agreement");
            // The license body itself depends on _isTurkish, so it is rebuilt here rather than
            // only in the constructor.
            LicenseText.Text = GetLicenseText();

            PathTitle.Text = L("Kurulum Konumu", "Installation Location");
            PathDesc.Text = L("ZalsaRix aşağıdaki klasöre kurulacaktır:", "ZalsaRix will be installed to the following folder:");
            BtnBrowse.Content = L("Gözat...", "Browse...");
            CreateDesktopShortcut.Content = L("Masaüstü kısayolu oluştur", "Create desktop shortcut");
            CreateStartMenuShortcut.Content = L("Başlat menüsüne ekle", "Add to Start menu");
            SetAsDefault.Content = L("Varsayılan PDF uygulaması olarak ayarla", "Set as default PDF app");

            InstallingTitle.Text = L("Kuruluyor...", "Installing...");
            FinishedTitle.Text = L("Kurulum Tamamlandı!", "Installation Complete!");
            LaunchAfterInstall.Content = L("ZalsaRix uygulamasını başlat", "Launch ZalsaRix");
            BtnCancel.Content = L("İptal", "Cancel");
            BtnBackText.Text = L("Geri", "Back");
        }

        /// <summary>
        /// Shows only the grid at index and collapses the rest. Collapsed, unlike Hidden, takes the
        /// other pages out of layout.
        /// </summary>
        private void ShowPage(int index)
        {
            for (int i = 0; i < _pages.Length; i++)
                _pages[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
            _currentPage = index;
            // Refreshes the buttons on every page change, which keeps Back, Next and Cancel
            // consistent with the page now shown.
            UpdateButtons();
        }

        /// <summary>
        /// A null icon collapses the glyph, so the text sits alone without leaving empty space for
        /// it.
        /// </summary>
        private void SetNextButton(string text, string? icon = null)
        {
            BtnNextText.Text = text;
            if (icon != null)
            {
                BtnNextIcon.Text = icon;
                BtnNextIcon.Visibility = Visibility.Visible;
            }
            else
            {
                BtnNextIcon.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sets the buttons for the current page. Back shows only on pages 1 and 2, so the user
        /// cannot step back into the welcome page's predecessor, the running install or the
        /// finished page.
        /// </summary>
        private void UpdateButtons()
        {
            BtnBack.Visibility = _currentPage > 0 && _currentPage < 3
                ? Visibility.Visible : Visibility.Collapsed;

            switch (_currentPage)
            {
                case 0:
                    SetNextButton(L("İleri", "Next"), "\uE72A");
                    BtnNext.IsEnabled = true;
                    BtnCancel.Visibility = Visibility.Visible;
                    break;
                case 1:
                    SetNextButton(L("İleri", "Next"), "\uE72A");
                    // Next stays disabled until the license box is ticked; AcceptLicense_Changed
                    // calls back here whenever the box changes.
                    BtnNext.IsEnabled = AcceptLicenseCheck.IsChecked == true;
                    BtnCancel.Visibility = Visibility.Visible;
                    break;
                case 2:
                    SetNextButton(L("Kur", "Install"), "\uE896");
                    // Next is made visible again here because page 3 collapses it, and a failed
                    // install returns to this page.
                    BtnNext.Visibility = Visibility.Visible;
                    BtnNext.IsEnabled = true;
                    BtnCancel.Visibility = Visibility.Visible;
                    break;
                // While installing, every navigation button is hidden, so no click can start a
                // second install or leave the page during the await in Next_Click.
                case 3:
                    BtnNext.Visibility = Visibility.Collapsed;
                    BtnBack.Visibility = Visibility.Collapsed;
                    BtnCancel.Visibility = Visibility.Collapsed;
                    break;
                case 4:
                    // Page 4 keeps only a Finish button; Back and Cancel are hidden because the
                    // install has already been done.
                    SetNextButton(L("Bitir", "Finish"), "\uE73E");
                    BtnNext.Visibility = Visibility.Visible;
                    BtnNext.IsEnabled = true;
                    BtnBack.Visibility = Visibility.Collapsed;
                    BtnCancel.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// async void is the form WPF event handlers take. Any exception from RunInstallation is
        /// caught inside it, so this handler only sees true or false.
        /// </summary>
        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage == 4)
            {
                // Finish
                if (LaunchAfterInstall.IsChecked == true)
                {
                    // The launch path is rebuilt from the text box, which matches the folder used
                    // by RunInstallation because the box cannot be edited while install and finish
                    // pages are shown.
                    var exe = Path.Combine(InstallPathBox.Text, "ZalsaRix.exe");
                    // A missing executable is skipped without a message, and the window still
                    // closes.
                    if (File.Exists(exe))
                        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                }
                Close();
                return;
            }

            // Next on the path page starts the install instead of only moving forward.
            if (_currentPage == 2)
            {
                // Start installation
                ShowPage(3);
                // Hata olursa kurulum konumu sayfasına dönülür
                ShowPage(await RunInstallation() ? 4 : 2);
                // Returns so the generic advance below does not also run after the install result
                // page is shown.
                return;
            }

            // Only pages 0 and 1 reach this point, moving to 1 and 2.
            if (_currentPage < 4)
                ShowPage(_currentPage + 1);
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Guards against going below page 0, even though Back is hidden on page 0.
            if (_currentPage > 0) ShowPage(_currentPage - 1);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes only on an explicit Yes; No leaves the wizard on its current page.
            if (MessageBox.Show(
                L("Kurulumu iptal etmek istediğinize emin misiniz?", "Are you sure you want to cancel the installation?"),
                L("ZalsaRix Kurulum", "ZalsaRix Setup"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                Close();
        }

        /// <summary>
        /// Re-evaluates the Next button so ticking or unticking the license box enables or disables
        /// it at once.
        /// </summary>
        private void AcceptLicense_Changed(object sender, RoutedEventArgs e)
        {
            UpdateButtons();
        }

        private void BrowsePath_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the folder currently typed in the box.
            var dlg = new OpenFolderDialog
            {
                Title = L("Kurulum klasörünü seçin", "Select installation folder"),
                InitialDirectory = InstallPathBox.Text
            };
            // On cancel the box is left unchanged. A path typed by hand is used the same way as
            // one chosen here.
            if (dlg.ShowDialog() == true)
                InstallPathBox.Text = dlg.FolderName;
        }

        /// <summary>
        /// Returns true only when every step finishes. The progress values rise in order: 0 and 5
        /// at the start, up to 70 during extraction, then 75, 80, 85, 90, 95 and 100, with 80 to 90
        /// used only when their checkboxes are ticked.
        /// </summary>
        private async Task<bool> RunInstallation()
        {
            // The folder is read once here, and every later step uses this same value.
            string installDir = InstallPathBox.Text;
            string exePath = Path.Combine(installDir, "ZalsaRix.exe");

            try
            {
                UpdateProgress(0, L("Klasör oluşturuluyor...", "Creating folder..."));
                // Creates any missing parent folders and does nothing if the folder already
                // exists.
                Directory.CreateDirectory(installDir);
                // Each awaited delay returns control to the dispatcher, so the new progress text
                // is drawn before the next synchronous step runs.
                await Task.Delay(200);

                // Step 1: Extract app files from embedded resource
                UpdateProgress(5, L("Dosyalar çıkartılıyor...", "Extracting files..."));
                
                // The app payload is a manifest resource of this setup executable, not a separate
                // file beside it.
                var assembly = Assembly.GetExecutingAssembly();
                
                // Garanti olsun diye ZIP içindeki gerçek isim varyasyonu dahil endsWith
                var resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("AppFiles.zip", StringComparison.OrdinalIgnoreCase)) ?? "";

                // With no matching resource, the user is shown an error and the wizard returns to
                // the path page without touching the disk further.
                if (string.IsNullOrEmpty(resourceName))
                {
                    MessageBox.Show(
                        L("Gömülü uygulama dosyaları bulunamadı.", "Embedded application files not found."),
                        L("Hata", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    ShowPage(2);
                    return false;
                }

                // The null-forgiving operator relies on the name having come from the assembly's
                // own resource list just above.
                using var stream = assembly.GetManifestResourceStream(resourceName)!;
                using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
                
                // ZIP entries with an empty Name are folder entries. Dropping them leaves only
                // files, and the count here is the divisor for progress.
                var entries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                for (int i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    // Extraction fills 0 to 70 percent by file count. For example, with 4 files
                    // the first gives (1/4)*70 = 17.5, truncated to 17, and the last gives exactly
                    // 70.
                    int pct = (int)((i + 1.0) / entries.Count * 70);
                    UpdateProgress(pct, L("Çıkartılıyor: " + entry.Name, "Extracting: " + entry.Name));
                    
                    // Only the entry's file name is used, so files stored in archive subfolders
                    // are written directly into installDir.
                    string destFile = Path.Combine(installDir, entry.Name);
                    // Overwriting lets a reinstall into the same folder replace existing files
                    // instead of throwing.
                    entry.ExtractToFile(destFile, overwrite: true);
                    await Task.Delay(50); // Her dosyada UI güncelle — kullanıcı göreckleri
                }

                // Step 2: Register file association in registry
                UpdateProgress(75, L("Registry kaydı yapılıyor...", "Registering file association..."));
                // Runs on every install, whatever the checkboxes say. Its own try block swallows
                // registry errors, so a failure here does not stop the install.
                RegisterFileAssociation(exePath, installDir);
                await Task.Delay(200);

                // Step 3: Set as default PDF app (optional)
                if (SetAsDefault.IsChecked == true)
                {
                    UpdateProgress(80, L("Varsayılan uygulama ayarlanıyor...", "Setting default app..."));
                    // Runs after RegisterFileAssociation because it points .pdf at the ProgID that
                    // method creates.
                    SetDefaultPdfApp(exePath, installDir);
                    await Task.Delay(200);
                }

                // Step 4: Desktop shortcut
                if (CreateDesktopShortcut.IsChecked == true)
                {
                    UpdateProgress(85, L("Masaüstü kısayolu oluşturuluyor...", "Creating desktop shortcut..."));
                    var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    CreateShortcut(Path.Combine(desktop, "ZalsaRix.lnk"), exePath, installDir);
                    await Task.Delay(200);
                }

                // Step 5: Start menu
                if (CreateStartMenuShortcut.IsChecked == true)
                {
                    UpdateProgress(90, L("Başlat menüsüne ekleniyor...", "Adding to Start menu..."));
                    var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                    var startFolder = Path.Combine(startMenu, "Programs", "ZalsaRix");
                    // The Programs subfolder is created first because the shortcut save does not
                    // create missing folders.
                    Directory.CreateDirectory(startFolder);
                    CreateShortcut(Path.Combine(startFolder, "ZalsaRix.lnk"), exePath, installDir);
                    await Task.Delay(200);
                }

                // Step 6: Add to Windows uninstall list
                UpdateProgress(95, L("Kaldırma bilgisi kaydediliyor...", "Registering uninstaller..."));
                // Runs last among the writers because it sums the sizes of the files already
                // extracted into installDir.
                RegisterUninstall(exePath, installDir);
                await Task.Delay(200);

                UpdateProgress(100, L("Tamamlandı!", "Completed!"));
                
                // Notify Windows that file associations changed — icon cache update
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); // SHCNE_ASSOCCHANGED
                
                await Task.Delay(300);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    L("Kurulum sırasında hata oluştu:\n" + ex.Message, "Installation error:\n" + ex.Message),
                    L("Hata", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                // Any exception thrown directly in the steps above, such as a failed folder
                // creation or extraction, ends the install here. Next_Click then returns to the
                // path page.
                return false;
            }
        }

        /// <summary>
        /// Updates the bar, the percent label and the status line together. It must be called on
        /// the UI thread, which holds here because RunInstallation resumes on the dispatcher after
        /// each await.
        /// </summary>
        private void UpdateProgress(int percent, string status)
        {
            InstallProgress.Value = percent;
            InstallPercentText.Text = $"{percent}%";
            InstallStatusText.Text = status;
        }

        /// <summary>
        /// Writes three per-user keys under Software\Classes, which Windows merges into
        /// HKEY_CLASSES_ROOT for this user, so no admin rights are needed.
        /// </summary>
        private void RegisterFileAssociation(string exePath, string installDir)
        {
            // Tried first for DefaultIcon; when the file is absent, the executable's first icon is
            // used instead.
            string iconPath = Path.Combine(installDir, "desktop_logo_resized.ico");
            
            // HKCU — admin gerektirmez
            try
            {
                // 1. ProgID: ZalsaRix.PDF — Windows'a "bu format ZalsaRix diye bir uygulama"
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ZalsaRix.PDF"))
                {
                    // The empty value name sets the key's default value, which names the ProgID
                    // type.
                    key?.SetValue("", "PDF Document (ZalsaRix)");
                    key?.SetValue("FriendlyTypeName", "PDF Document (ZalsaRix)");
                    // The ,0 suffix selects icon index 0 inside the quoted file.
                    using (var icon = key?.CreateSubKey("DefaultIcon"))
                        icon?.SetValue("", File.Exists(iconPath) ? $"\"{iconPath}\",0" : $"\"{exePath}\",0");
                    // The shell replaces %1 with the opened file's path. The quotes around both
                    // paths keep paths with spaces intact as single arguments.
                    using (var shellKey = key?.CreateSubKey("shell\\open\\command"))
                        shellKey?.SetValue("", $"\"{exePath}\" \"%1\"");
                    using (var openKey = key?.CreateSubKey("shell\\open"))
                        openKey?.SetValue("FriendlyAppName", "ZalsaRix");
                }
                
                // 2. Per-user .pdf file association — Windows 10+
                using (var userAssoc = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf\OpenWithProgids"))
                    userAssoc?.SetValue("ZalsaRix.PDF", Array.Empty<byte>(), RegistryValueKind.None);
                
                // 3. Applications — default app olarak register, "Open with" + "Choose default"'ta görünür
                using (var appKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Applications\ZalsaRix.exe"))
                {
                    // Registering under Applications by executable name lets the shell list the
                    // app in Open with, together with the .pdf type it declares in SupportedTypes.
                    appKey?.SetValue("FriendlyAppName", "ZalsaRix");
                    using (var supportedKey = appKey?.CreateSubKey("SupportedTypes"))
                        supportedKey?.SetValue(".pdf", "");
                    using (var cmdKey = appKey?.CreateSubKey("shell\\open\\command"))
                        cmdKey?.SetValue("", $"\"{exePath}\" \"%1\"");
                }
            }
            catch { }
        }

        /// <summary>
        /// Publishes a Capabilities key and lists it under RegisteredApplications, then points the
        /// per-user .pdf default value at the ProgID created in RegisterFileAssociation.
        /// </summary>
        private void SetDefaultPdfApp(string exePath, string installDir)
        {
            // Windows 10/11 — set as default via registry
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\ZalsaRix\Capabilities"))
                {
                    key?.SetValue("ApplicationDescription", "ZalsaRix - GPU Accelerated PDF Viewer");
                    key?.SetValue("ApplicationName", "ZalsaRix");
                    using (var fileAssoc = key?.CreateSubKey("FileAssociations"))
                        fileAssoc?.SetValue(".pdf", "ZalsaRix.PDF");
                }
                // The value is a registry path relative to the hive, and it must match the
                // Capabilities key written just above.
                using (var regApp = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
                    regApp?.SetValue("ZalsaRix", @"Software\ZalsaRix\Capabilities");
                
                // Mevcut manuel HKCU PDF association'ı göster as default
                using (var userPdf = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.pdf"))
                    userPdf?.SetValue("", "ZalsaRix.PDF");
            }
            catch { }
        }

        /// <summary>
        /// Creates or overwrites the per-user uninstall entry. Errors are swallowed, like in the
        /// other registry writers.
        /// </summary>
        private void RegisterUninstall(string exePath, string installDir)
        {
            // HKCU — Add/Remove Programs, admin gerektirmez
            try
            {
                const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalsaRix";
                using (var rk = Registry.CurrentUser.CreateSubKey(key))
                {
                    rk?.SetValue("DisplayName", "ZalsaRix");
                    rk?.SetValue("DisplayVersion", "0.2.0-alpha");
                    rk?.SetValue("Publisher", "Contoso Labs");
                    rk?.SetValue("InstallLocation", installDir);
                    rk?.SetValue("DisplayIcon", $"\"{exePath}\",0");
                    // Uninstalling runs the installed executable itself with the --uninstall
                    // argument.
                    rk?.SetValue("UninstallString", $"\"{exePath}\" --uninstall");
                    rk?.SetValue("URLInfoAbout", "https://www.zenridex.net");
                    rk?.SetValue("URLUpdateInfo", "https://github.com/Teltazo/ZalsaRix");
                    // Both flags are DWORD 1, which limits the entry to removal only.
                    rk?.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    rk?.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    
                    // Calculate installed size
                    long size = 0;
                    // Counts only files directly in installDir, not subfolders. This matches the
                    // flattened layout the extraction step produces.
                    foreach (var file in Directory.GetFiles(installDir))
                        size += new FileInfo(file).Length;
                    // The size is stored in kilobytes. For example, 3,145,728 bytes divided by
                    // 1024 gives 3072.
                    rk?.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the .lnk file by running a short PowerShell script that uses the WScript.Shell
        /// COM object. Failures and timeouts are swallowed, so a missing shortcut never fails the
        /// install.
        /// </summary>
        private void CreateShortcut(string shortcutPath, string targetPath, string workingDir)
        {
            // Use PowerShell to create .lnk file (most reliable)
            try
            {
                // PowerShell COM object ile shortcut oluşturma
                // Hidden window — UseShellExecute false
                var psScript = @"
$ws = New-Object -ComObject WScript.Shell
$s = $ws.CreateShortcut($env:ZALSARIX_SHORTCUT)
$s.TargetPath = $env:ZALSARIX_TARGET
$s.WorkingDirectory = $env:ZALSARIX_WORKDIR
$s.Description = 'ZalsaRix - PDF Viewer'
$s.Save()
";
                // The three paths go in through environment variables, not into the script text,
                // so quotes or special characters in a path cannot break the command line.
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -NonInteractive -Command \"{psScript.Replace("\"", "\\\"")}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                // ProcessStartInfo.Environment applies only to the child process; this installer's
                // own environment is not changed.
                psi.Environment["ZALSARIX_SHORTCUT"] = shortcutPath;
                psi.Environment["ZALSARIX_TARGET"] = targetPath;
                psi.Environment["ZALSARIX_WORKDIR"] = workingDir;
                using var p = Process.Start(psi);
                // Waits at most five seconds and ignores the exit code, so the next install step
                // may start even if PowerShell is still running or failed.
                p?.WaitForExit(5000);
            }
            catch { }
        }

        /// <summary>
        /// Returns one of two fixed texts chosen by _isTurkish. In these verbatim strings, doubled
        /// quotes produce a single quote character.
        /// </summary>
        private string GetLicenseText()
        {
            // The Turkish text is returned when Turkish is active.
            if (_isTurkish) return @"ZALSARIX LİSANS SÖZLEŞMESİ
================================================

Apache Lisansı, Sürüm 2.0

Telif Hakkı (c) 2026 Contoso Labs

Bu yazılım, Apache Lisansı Sürüm 2.0 (""Lisans"") kapsamında
lisanslanmıştır. Bu dosyayı yalnızca Lisans'a uygun olarak
kullanabilirsiniz. Lisansın bir kopyasını aşağıdaki adresten
edinebilirsiniz:

    http://www.apache.org/licenses/LICENSE-2.0

Yürürlükteki yasa tarafından gerekli kılınmadıkça veya yazılı
olarak kabul edilmedikçe, Lisans kapsamında dağıtılan yazılım,
açık veya zımni hiçbir garanti olmaksızın ""OLDUĞU GİBİ""
dağıtılmaktadır.

Bu yazılımı kullanarak lisans sözleşmesini kabul etmiş
olursunuz.

ÜÇÜNCÜ PARTİ YAZILIMLAR:
Bu uygulama aşağıdaki açık kaynak kütüphaneleri kullanmaktadır:
• FreeType (FreeType License)
• HarfBuzz (Old MIT License)
• libjpeg-turbo (BSD License)
• OpenJPEG (BSD License)
• zlib (zlib License)

================================================
www.zenridex.net | github.com/Teltazo/ZalsaRix
";
            // The English text is the fallback for any other language state.
            return @"ZALSARIX LICENSE AGREEMENT
================================================

Apache License, Version 2.0

Copyright (c) 2026 Contoso Labs

Licensed under the Apache License, Version 2.0 (the ""License"");
you may not use this file except in compliance with the License.
You may obtain a copy of the License at

    http://www.apache.org/licenses/LICENSE-2.0

Unless required by applicable law or agreed to in writing,
software distributed under the License is distributed on an
""AS IS"" BASIS, WITHOUT WARRANTIES OR CONDITIONS OF ANY KIND,
either express or implied.

By using this software, you accept the terms of this license
agreement.

THIRD-PARTY SOFTWARE:
This application uses the following open-source libraries:
• FreeType (FreeType License)
• HarfBuzz (Old MIT License)
• libjpeg-turbo (BSD License)
• OpenJPEG (BSD License)
• zlib (zlib License)

================================================
www.zenridex.net | github.com/Teltazo/ZalsaRix
";
        }
    }
}
