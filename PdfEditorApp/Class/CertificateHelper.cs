/*
 * Opens PDFs that are encrypted to certificates by finding a certificate whose private key can
 * decrypt one of the document's recipient entries, then hands the recovered seed to the native
 * engine. Certificates come from the user's personal store or from PFX, PEM or DER files.
 * TryDecryptWithCertificate reads each recipient blob from the engine and decodes it as CMS
 * EnvelopedData. It decrypts the entries addressed to the certificate and passes the first 20
 * content bytes to Pdf_SupplyCertSeed. TryDecryptWithWindowsStore repeats this for each stored
 * certificate with a private key until the engine accepts a seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace PdfEditorApp.Class
{
    /// <summary>
    /// Sertifika ile şifrelenmiş PDF'ler (/Filter /Adobe.PubSec): her alıcı, 20 baytlık tohum ve
    /// 4 baytlık izinleri taşıyan bir CMS EnvelopedData'dır. Tohum motora verilir.
    /// </summary>
    internal static class CertificateHelper
    {
        /// <summary>
        /// Only the leading 20 bytes of the decrypted content go to the engine; in a 24-byte
        /// content, bytes 0 to 19 are the seed and the 4 permission bytes after them are not
        /// passed.
        /// </summary>
        private const int SeedLength = 20;

        /// <summary>Geçerli kullanıcının kişisel deposundaki (CurrentUser\My) özel anahtarlı sertifikalar.</summary>
        public static List<X509Certificate2> ListPersonalCertificatesWithPrivateKey()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Certificates without a private key are dropped because they cannot decrypt a
            // recipient entry; the caller owns and must dispose the returned certificates.
            return store.Certificates.OfType<X509Certificate2>().Where(c => c.HasPrivateKey).ToList();
        }

        public static bool IsCertificateValid(X509Certificate2 cert)
        {
            var now = DateTime.Now;
            // Only the validity period is checked, with both bounds inclusive; no chain or
            // revocation check is made.
            return now >= cert.NotBefore && now <= cert.NotAfter;
        }

        public static string GetCertificateDisplayName(X509Certificate2 cert)
        {
            var name = cert.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrEmpty(name) ? cert.Subject : name;
        }

        public static X509Certificate2? LoadFromPfx(string path, string password)
        {
            // Any load failure, a wrong password included, yields null rather than an exception.
            try { return new X509Certificate2(path, password); }
            catch (Exception) { return null; }
        }

        /// <summary>PEM: sertifika, dosyada varsa özel anahtarıyla birlikte.</summary>
        public static X509Certificate2? LoadFromPem(string path)
        {
            // CreateFromPemFile throws when the file has no key, and the fallback then loads the
            // certificate alone.
            try { return X509Certificate2.CreateFromPemFile(path); }
            catch (Exception) { return LoadFromDer(path); } // anahtarsız: yalnızca sertifika
        }

        public static X509Certificate2? LoadFromDer(string path)
        {
            try { return new X509Certificate2(path); }
            catch (Exception) { return null; }
        }

        /// <summary>Belgenin alıcılarından sertifikaya ait olanı çözer ve tohumu motora verir.</summary>
        public static bool TryDecryptWithCertificate(IntPtr doc, X509Certificate2 cert)
        {
            // Only an RSA private key is used; a certificate with another key type returns false
            // before any recipient is read.
            using var key = cert.GetRSAPrivateKey();
            if (key == null)
                return false;

            int count = NativePdf.Pdf_GetCertRecipientCount(doc);
            for (int i = 0; i < count; i++)
            {
                // The first call with no buffer only asks for the blob's length; an entry
                // reporting zero or less is skipped.
                int length = NativePdf.Pdf_GetCertRecipient(doc, i, null, 0);
                if (length <= 0)
                    continue;
                var data = new byte[length];
                NativePdf.Pdf_GetCertRecipient(doc, i, data, length);

                // A malformed blob, or a decryption that fails for this key, throws
                // CryptographicException and moves on to the next blob.
                try
                {
                    var cms = new EnvelopedCms();
                    cms.Decode(data);
                    foreach (var recipient in cms.RecipientInfos.Cast<RecipientInfo>().Where(r => IsRecipient(r, cert)))
                    {
                        cms.Decrypt(recipient, key);
                        var content = cms.ContentInfo.Content;
                        // Content shorter than 20 bytes is skipped, and only a return of 1 from
                        // the engine counts as success; any other value tries the next matching
                        // recipient.
                        if (content.Length >= SeedLength && NativePdf.Pdf_SupplyCertSeed(doc, content[..SeedLength], SeedLength) == 1)
                            return true;
                    }
                }
                catch (CryptographicException) { }
            }
            return false;
        }

        /// <summary>Kişisel depodaki özel anahtarlı sertifikaları tek tek dener.</summary>
        public static bool TryDecryptWithWindowsStore(IntPtr doc)
        {
            // Each certificate is disposed by the using block, including the one that succeeds,
            // and a failure on one certificate moves on to the next.
            foreach (var cert in ListPersonalCertificatesWithPrivateKey())
            {
                using (cert)
                {
                    try
                    {
                        if (TryDecryptWithCertificate(doc, cert))
                            return true;
                    }
                    catch (CryptographicException) { }
                }
            }
            return false;
        }

        /// <summary>
        /// Issuer names must match exactly, while serial numbers and subject key identifiers are
        /// compared as hex strings ignoring case; any other identifier kind never matches.
        /// </summary>
        private static bool IsRecipient(RecipientInfo recipient, X509Certificate2 cert) => recipient.RecipientIdentifier.Value switch
        {
            X509IssuerSerial issuerSerial => issuerSerial.IssuerName == cert.IssuerName.Name &&
                                             string.Equals(issuerSerial.SerialNumber, cert.SerialNumber, StringComparison.OrdinalIgnoreCase),
            string subjectKeyId => cert.Extensions.OfType<X509SubjectKeyIdentifierExtension>()
                                       .Any(e => string.Equals(e.SubjectKeyIdentifier, subjectKeyId, StringComparison.OrdinalIgnoreCase)),
            _ => false
        };
    }
}
