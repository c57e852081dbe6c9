/*
 * Finds a certificate in the current user's store by serial number and signs text with its RSA
 * key. The lookup stores the certificate in a shared static field, which the signing call then
 * uses, so the lookup must come first.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ValvoRix
{
    public static class SigningUtility
    {
        private static X509Certificate2 certificate;

        public static X509Certificate2 GetCertificateBySerialNum(string serialNumber, out bool isCertificateExpired)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                var found = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, false);
                // The first match wins. With no match the field becomes null, replacing any
                // earlier choice.
                certificate = found.Count > 0 ? found[0] : null;
            }
            // NotAfter is in local time, like DateTime.Now. A certificate that was not found is
            // never reported as expired.
            isCertificateExpired = certificate != null && DateTime.Now > certificate.NotAfter;
            return certificate;
        }

        public static string SignTextFile(string text)
        {
            // Signs the SHA-256 hash of the text's UTF-8 bytes with PKCS#1 v1.5 padding, and
            // returns the signature as Base64.
            var rsa = certificate.GetRSAPrivateKey();
            return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }
}
