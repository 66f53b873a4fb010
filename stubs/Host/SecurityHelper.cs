// Stand-in for the host's Torritix.DordeTor.Client.SecurityHelper: makes the self-signed
// certificate of the WebSocket server, and checks a program's publisher. Authenticode is Windows
// only, so the check verifies a detached PKCS#7 signature stored beside the file (file + ".p7s").
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Torritix.DordeTor.Client.Logger;

namespace Torritix.DordeTor.Client.SecurityHelper
{
    public interface ICertificateUtility
    {
        bool ValidateFileCertificate(string filePath, List<string> publishers);
    }

    public interface ICertificateUtilityExtn
    {
        X509Certificate2 CreateSelfSignCertificate(string folder);
    }

    public interface IEncryptionDecryption
    {
    }

    public class CertificateUtility : ICertificateUtility
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(CertificateUtility));

        /// <summary>True when file + ".p7s" is a valid signature over the file by a listed signer.</summary>
        public bool ValidateFileCertificate(string filePath, List<string> publishers)
        {
            try
            {
                var signedCms = new SignedCms(new ContentInfo(File.ReadAllBytes(filePath)), detached: true);
                signedCms.Decode(File.ReadAllBytes(filePath + ".p7s"));
                signedCms.CheckSignature(verifySignatureOnly: true);
                foreach (var signer in signedCms.SignerInfos)
                {
                    if (!publishers.Contains(signer.Certificate.GetNameInfo(X509NameType.SimpleName, false)))
                    {
                        return false;
                    }
                }
                return signedCms.SignerInfos.Count > 0;
            }
            catch (Exception ex)
            {
                Logger.Error($"Signature check of {filePath} failed: {ex.Message}");
                return false;
            }
        }
    }

    public class CertificateUtilityExtn : ICertificateUtilityExtn
    {
        /// <summary>Makes a self-signed certificate for 127.0.0.1 and saves it as a .pfx in the folder.</summary>
        public X509Certificate2 CreateSelfSignCertificate(string folder)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddDays(1));
            byte[] pfx = certificate.Export(X509ContentType.Pfx);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, $"DataMigration_{DateTime.Now:yyyyMMddHHmmssfff}.pfx"), pfx);
            return X509CertificateLoader.LoadPkcs12(pfx, null);
        }
    }

    public class EncryptionDecryption : IEncryptionDecryption
    {
    }
}
