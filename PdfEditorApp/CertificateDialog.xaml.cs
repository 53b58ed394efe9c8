/*
 * Shows a window that tries to decrypt a certificate-encrypted PDF, given as a native document
 * handle, from one of three sources: a certificate file, a certificate picked from the Windows
 * personal store, or an automatic search of that store. The handle comes from the caller and is
 * only passed on to NativePdf and CertificateHelper, which do the matching and decryption. A
 * successful path sets DecryptionSucceeded and closes with DialogResult true. A failure is written
 * to a status label and leaves the window open. The Open button follows the current tab: it needs
 * a file path on tab 0, a selected store item on tab 1, and stays disabled on tab 2.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using PdfEditorApp.Class;

namespace PdfEditorApp
{
    public partial class CertificateDialog : Window
    {
        /// <summary>
        /// The caller reads this after the window closes; it stays false on cancel and on every
        /// failed attempt.
        /// </summary>
        public bool DecryptionSucceeded { get; private set; } = false;
        /// <summary>
        /// The caller owns this handle; the window only passes it along and never releases it.
        /// </summary>
        private readonly IntPtr _docHandle;
        private X509Certificate2? _selectedCert;
        private int _matchedRecipientIndex = -1;

        public CertificateDialog(IntPtr docHandle)
        {
            _docHandle = docHandle;
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Runs once the controls exist. When the recipient count is zero or negative, the status
        /// label is left as it was.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            int recipientCount = NativePdf.Pdf_GetCertRecipientCount(_docHandle);
            if (recipientCount > 0)
            {
                var algBuffer = new byte[256];
                // Only recipient 0 is queried, and the return value is used as a byte count into
                // the 256-byte buffer; 0 or less falls back to the "unknown" label.
                int algLen = NativePdf.Pdf_GetCertRecipientKeyAlgorithm(_docHandle, 0, algBuffer, algBuffer.Length);
                string algorithm = algLen > 0 ? System.Text.Encoding.ASCII.GetString(algBuffer, 0, algLen) : "bilinmiyor";

                // The two identifier strings listed get readable names, and any other returned
                // string is shown unchanged.
                string algName = algorithm switch
                {
                    "1.2.840.113549.1.1.1" => "RSA (PKCS#1 v1.5)",
                    "1.2.840.113549.1.1.7" => "RSA-OAEP",
                    _ => algorithm
                };

                lblStatus.Foreground = System.Windows.Media.Brushes.Gray;
                lblStatus.Text = $"{recipientCount} alıcı bulundu. Algoritma: {algName}";
            }
        }

        private void BrowsePfx_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Sertifika Dosyası Seç",
                Filter = "Sertifika Dosyaları|*.pfx;*.p12;*.pem;*.cer;*.der|" +
                         "PFX/P12 (*.pfx;*.p12)|*.pfx;*.p12|" +
                         "PEM (*.pem)|*.pem|" +
                         "DER/CER (*.cer;*.der)|*.cer;*.der|" +
                         "Tüm Dosyalar (*.*)|*.*",
                FilterIndex = 1
            };

            // ShowDialog returns a nullable bool, so a cancelled or closed picker (false or null)
            // changes nothing.
            if (dlg.ShowDialog(this) == true)
            {
                txtPfxPath.Text = dlg.FileName;
                // Clears the warning left by an earlier selection before the new file is judged.
                lblPfxInfo.Text = "";

                // Şifre alanı yalnızca PFX/P12 dosyaları için etkin
                string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                bool isPfxContainer = ext == ".pfx" || ext == ".p12";
                // Only .pfx and .p12 enable the password box. Every other extension, including
                // .pem and unknown ones, disables it and gets the warning below.
                txtPfxPassword.IsEnabled = isPfxContainer;

                if (!isPfxContainer)
                {
                    lblPfxInfo.Text = "⚠ DER/CER dosyaları yalnızca eşleştirme için kullanılır. Şifre çözmek için PFX/P12 dosyası (özel anahtarlı) gerekir.";
                    lblPfxInfo.Foreground = System.Windows.Media.Brushes.OrangeRed;
                }

                // Open is enabled as soon as a path is present; whether the file actually loads is
                // checked only when Open is clicked.
                ValidatePfxSelection();
            }
        }

        private void ValidatePfxSelection()
        {
            btnOpen.IsEnabled = !string.IsNullOrEmpty(txtPfxPath.Text);
        }

        private void RefreshStore_Click(object sender, RoutedEventArgs e)
        {
            LoadStoreCertificates();
        }

        private void LoadStoreCertificates()
        {
            // Clearing first keeps a refresh from listing the same certificates twice.
            lstStoreCerts.Items.Clear();
            var certs = CertificateHelper.ListPersonalCertificatesWithPrivateKey();

            if (certs.Count == 0)
            {
                lblStatus.Foreground = System.Windows.Media.Brushes.OrangeRed;
                lblStatus.Text = "Windows deposunda özel anahtarlı sertifika bulunamadı.";
                // On this early return the list stays empty, so the next switch to tab 1 tries to
                // load again.
                return;
            }

            foreach (var cert in certs)
            {
                var validText = CertificateHelper.IsCertificateValid(cert) ? "✅ Geçerli" : "❌ Süresi dolmuş";

                // The item keeps the certificate object itself, which TryOpenWithStoreCert later
                // hands to the decryptor. Details shows only the first 16 thumbprint characters.
                lstStoreCerts.Items.Add(new CertDisplayItem
                {
                    DisplayName = CertificateHelper.GetCertificateDisplayName(cert),
                    Details = $"{validText} | Parmak izi: {cert.Thumbprint?[..16]}...",
                    Certificate = cert
                });
            }

            lblStatus.Foreground = System.Windows.Media.Brushes.Gray;
            lblStatus.Text = $"{certs.Count} sertifika bulundu.";
        }

        private void StoreCert_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            btnOpen.IsEnabled = lstStoreCerts.SelectedItem is CertDisplayItem item && item.Certificate != null;
        }

        private void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the window is still being built, before the list and
            // buttons are ready.
            if (!IsLoaded) return;

            // Loads the store list lazily, the first time tab 1 is shown or whenever the list is
            // still empty.
            if (tabControl.SelectedIndex == 1 && lstStoreCerts.Items.Count == 0)
                LoadStoreCertificates();

            switch (tabControl.SelectedIndex)
            {
                case 0: ValidatePfxSelection(); break;
                // Unlike StoreCert_SelectionChanged, this does not check Certificate for null;
                // TryOpenWithStoreCert repeats that check.
                case 1: btnOpen.IsEnabled = lstStoreCerts.SelectedItem is CertDisplayItem; break;
                case 2: btnOpen.IsEnabled = false; break;
            }
        }

        private void AutoDetect_Click(object sender, RoutedEventArgs e)
        {
            lblAutoResult.Foreground = System.Windows.Media.Brushes.Gray;
            lblAutoResult.Text = "Aranıyor...";
            // Stays disabled for the duration of the search and is re-enabled in finally, whatever
            // the outcome.
            btnAutoDetect.IsEnabled = false;

            try
            {
                bool found = CertificateHelper.TryDecryptWithWindowsStore(_docHandle);

                if (found)
                {
                    DecryptionSucceeded = true;
                    lblAutoResult.Foreground = System.Windows.Media.Brushes.Green;
                    lblAutoResult.Text = "✅ Eşleşen sertifika bulundu ve PDF başarıyla açıldı!";

                    // Waits one second so the success message can be read before the window
                    // closes.
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(1.0)
                    };
                    timer.Tick += (s, args) =>
                    {
                        // Stopped first so the tick runs only once.
                        timer.Stop();
                        DialogResult = true;
                        Close();
                    };
                    timer.Start();
                }
                else
                {
                    lblAutoResult.Foreground = System.Windows.Media.Brushes.Red;
                    lblAutoResult.Text = "❌ Windows deposunda eşleşen sertifika bulunamadı.\nPFX dosyası ile deneyin.";
                }
            }
            catch (Exception ex)
            {
                lblAutoResult.Foreground = System.Windows.Media.Brushes.Red;
                lblAutoResult.Text = "Hata: " + ex.Message;
            }
            finally
            {
                btnAutoDetect.IsEnabled = true;
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            // Red is set up front because every message this path writes is an error.
            lblStatus.Foreground = System.Windows.Media.Brushes.Red;
            lblStatus.Text = "";

            try
            {
                bool success = false;
                // Any other tab index, including 2, leaves success false and the window open.
                switch (tabControl.SelectedIndex)
                {
                    case 0: success = TryOpenWithPfx(); break;
                    case 1: success = TryOpenWithStoreCert(); break;
                }

                if (success)
                {
                    DecryptionSucceeded = true;
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the loaders or from native decryption are shown here, and the
                // window stays open for another try.
                lblStatus.Text = "Hata: " + ex.Message;
            }
        }

        private bool TryOpenWithPfx()
        {
            var filePath = txtPfxPath.Text;
            // Covers a path left empty or a file that is gone by the time Open is clicked.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                lblStatus.Text = "Lütfen geçerli bir sertifika dosyası seçin.";
                return false;
            }

            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            X509Certificate2? cert = null;

            try
            {
                switch (ext)
                {
                    // The extension picks the loader; an unrecognised extension is tried as a PFX
                    // with the typed password.
                    case ".pfx" or ".p12":
                        cert = CertificateHelper.LoadFromPfx(filePath, txtPfxPassword.Password);
                        if (cert == null) { lblStatus.Text = "PFX dosyası yüklenemedi. Parola yanlış olabilir."; return false; }
                        break;
                    case ".pem":
                        cert = CertificateHelper.LoadFromPem(filePath);
                        if (cert == null) { lblStatus.Text = "PEM dosyası yüklenemedi."; return false; }
                        break;
                    case ".cer" or ".der":
                        cert = CertificateHelper.LoadFromDer(filePath);
                        if (cert == null) { lblStatus.Text = "DER/CER dosyası yüklenemedi."; return false; }
                        break;
                    default:
                        cert = CertificateHelper.LoadFromPfx(filePath, txtPfxPassword.Password);
                        if (cert == null) { lblStatus.Text = "Desteklenmeyen dosya formatı veya yanlış parola."; return false; }
                        break;
                }

                // Decryption needs the private key, which is why the DER/CER warning says such
                // files only help with matching.
                if (!cert.HasPrivateKey)
                {
                    lblStatus.Text = "Bu sertifika özel anahtar içermiyor. PFX/P12 dosyası kullanın.";
                    cert.Dispose();
                    return false;
                }

                // The loaded certificate lives only inside this method, because finally disposes
                // it on every exit, so the helper must finish using it before returning.
                bool success = CertificateHelper.TryDecryptWithCertificate(_docHandle, cert);
                if (!success)
                {
                    lblStatus.Text = "Sertifika eşleşmedi veya şifre çözme başarısız oldu.";
                }
                return success;
            }
            finally
            {
                cert?.Dispose();
            }
        }

        private bool TryOpenWithStoreCert()
        {
            if (lstStoreCerts.SelectedItem is not CertDisplayItem item || item.Certificate == null)
            {
                lblStatus.Text = "Lütfen bir sertifika seçin.";
                return false;
            }

            // The store certificate is not disposed here. It stays with the list item, so the same
            // selection can be tried again.
            bool success = CertificateHelper.TryDecryptWithCertificate(_docHandle, item.Certificate);
            if (!success)
            {
                lblStatus.Text = "Seçilen sertifika bu PDF ile eşleşmedi veya şifre çözme başarısız oldu.";
            }
            return success;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window closes it and leaves DecryptionSucceeded
            // false.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// One row of the store list; Certificate carries the object that Open uses, and the two
        /// strings are for display only.
        /// </summary>
        public class CertDisplayItem
        {
            public X509Certificate2? Certificate { get; set; }
            public string DisplayName { get; set; } = "";
            public string Details { get; set; } = "";
        }
    }
}
