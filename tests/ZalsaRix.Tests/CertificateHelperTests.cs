/*
 * xUnit tests for CertificateHelper that use self-signed RSA certificates made on the fly and
 * files written to a temporary folder, which Dispose deletes. The loading tests cover PFX with the
 * right and the wrong password, PEM with and without a key, DER, and the validity period. The
 * decryption tests build a minimal one-page PDF whose /Encrypt dictionary carries a CMS recipient,
 * open it with the native engine, and check that only the matching certificate is accepted. That
 * certificate is tried both when passed directly and when it is found in the user's personal
 * store.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfEditorApp.Class;
using Xunit;

namespace ZalsaRix.Tests;

public sealed class CertificateHelperTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zalsarix-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The default period of one day back to thirty ahead makes the certificate valid now; the
    /// subject key identifier extension lets a SubjectKeyIdentifier recipient be matched by
    /// IsRecipient.
    /// </summary>
    private static X509Certificate2 MakeCertificate(string name, int fromDays = -1, int toDays = 30)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(fromDays), DateTimeOffset.Now.AddDays(toDays));
    }

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private string Write(string name, string text) => Write(name, Encoding.ASCII.GetBytes(text));

    /// <summary>A one-page PDF encrypted for the certificate (/Filter /Adobe.PubSec): its recipient
    /// is an EnvelopedCms of a 20-byte seed and 4 permission bytes.</summary>
    private string MakeEncryptedPdf(X509Certificate2 cert, SubjectIdentifierType recipientId)
    {
        // The 24 bytes are a 20-byte seed followed by 4 permission bytes, filled with random
        // values so that no fixed seed is tested.
        var seedAndPermissions = new byte[24];
        RandomNumberGenerator.Fill(seedAndPermissions);
        var cms = new EnvelopedCms(new ContentInfo(seedAndPermissions));
        cms.Encrypt(new CmsRecipient(recipientId, cert));
        // The CMS encoding goes into /Recipients as a hex string, which the engine hands back as
        // the single recipient blob.
        return Write("encrypted.pdf",
            "%PDF-1.7\n" +
            "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n" +
            "2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n" +
            "3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>\nendobj\n" +
            "4 0 obj\n<< /Filter /Adobe.PubSec /SubFilter /adbe.pkcs7.s4 /V 2 /Length 128 /Recipients [<" +
            Convert.ToHexString(cms.Encode()) + ">] >>\nendobj\n" +
            "trailer\n<< /Root 1 0 R /Encrypt 4 0 R >>\n%%EOF\n");
    }

    [Fact]
    public void PfxLoadsWithItsPasswordOnly()
    {
        using var cert = MakeCertificate("pfx");
        // The PFX is protected with "secret", so only that password should load it.
        var path = Write("cert.pfx", cert.Export(X509ContentType.Pfx, "secret"));

        using var loaded = CertificateHelper.LoadFromPfx(path, "secret");
        Assert.True(loaded?.HasPrivateKey);
        Assert.Null(CertificateHelper.LoadFromPfx(path, "wrong"));
    }

    [Fact]
    public void PemGivesTheKeyItHoldsAndDerGivesNone()
    {
        using var cert = MakeCertificate("pem");
        var certPem = cert.ExportCertificatePem();

        // The PEM file holds the certificate followed by its PKCS#8 private key, so the loaded
        // result should carry the key.
        using var withKey = CertificateHelper.LoadFromPem(Write("key.pem", certPem + "\n" + cert.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem()));
        using var withoutKey = CertificateHelper.LoadFromPem(Write("cert.pem", certPem));
        using var der = CertificateHelper.LoadFromDer(Write("cert.cer", cert.Export(X509ContentType.Cert)));

        Assert.True(withKey?.HasPrivateKey);
        // The "?? true" makes a null result fail too, so each file must load and carry no key.
        Assert.False(withoutKey?.HasPrivateKey ?? true);
        Assert.False(der?.HasPrivateKey ?? true);
    }

    [Fact]
    public void ExpiredCertificateIsNotValid()
    {
        using var expired = MakeCertificate("expired", -30, -1);
        using var current = MakeCertificate("current");

        Assert.False(CertificateHelper.IsCertificateValid(expired));
        Assert.True(CertificateHelper.IsCertificateValid(current));
    }

    [Theory]
    [InlineData(SubjectIdentifierType.IssuerAndSerialNumber)]
    [InlineData(SubjectIdentifierType.SubjectKeyIdentifier)]
    public void EncryptedPdfOpensWithItsCertificateOnly(SubjectIdentifierType recipientId)
    {
        using var cert = MakeCertificate("recipient");
        using var other = MakeCertificate("other");
        // Decryption uses the copy loaded through LoadFromPfx, so the key taken from a PFX is what
        // gets exercised.
        using var fromPfx = CertificateHelper.LoadFromPfx(Write("recipient.pfx", cert.Export(X509ContentType.Pfx, "pw")), "pw")!;
        var doc = NativePdf.Pdf_OpenDocument(MakeEncryptedPdf(cert, recipientId));
        Assert.NotEqual(IntPtr.Zero, doc);
        try
        {
            var algorithm = new byte[256];
            // Returns the length of the recipient's key algorithm OID; the expected value is the
            // standard rsaEncryption OID.
            int length = NativePdf.Pdf_GetCertRecipientKeyAlgorithm(doc, 0, algorithm, algorithm.Length);

            Assert.Equal(1, NativePdf.Pdf_GetCertRecipientCount(doc));
            Assert.Equal("1.2.840.113549.1.1.1", Encoding.ASCII.GetString(algorithm, 0, length));
            // The other certificate matches no recipient, so the engine is never given a seed from
            // it.
            Assert.False(CertificateHelper.TryDecryptWithCertificate(doc, other));
            Assert.True(CertificateHelper.TryDecryptWithCertificate(doc, fromPfx));
        }
        finally
        {
            NativePdf.Pdf_CloseDocument(doc);
        }
    }

    [Fact]
    public void WindowsStoreFindsTheRecipientCertificate()
    {
        using var cert = MakeCertificate("store recipient");
        // PersistKeySet keeps the private key available once the certificate sits in the store,
        // where TryDecryptWithWindowsStore loads it afresh.
        using var stored = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null,
            X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        var doc = NativePdf.Pdf_OpenDocument(MakeEncryptedPdf(cert, SubjectIdentifierType.IssuerAndSerialNumber));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // The certificate is added to the real CurrentUser\My store, and the finally block removes
        // it even when the assertion fails.
        store.Add(stored);
        try
        {
            Assert.True(CertificateHelper.TryDecryptWithWindowsStore(doc));
        }
        finally
        {
            store.Remove(stored);
            NativePdf.Pdf_CloseDocument(doc);
        }
    }
}
