using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Ec2GenerateCertificate
{
    /// <summary>
    /// Builds a self-signed RSA certificate with BouncyCastle and installs it in a LocalMachine
    /// store; writing to that location needs administrative rights.
    /// </summary>
    public class CertificateGenerator
    {


        /// <summary>
        /// Generate a X509 certificate with SubjectName and store it in storeName name. 
        /// The returned value is the thumbprint of the X509 Certificate.
        /// </summary>
        /// <param name="subjectName"></param>
        /// <param name="start"></param>
        /// <param name="expire"></param>
        /// <param name="storeName"></param>
        /// <returns></returns>
        public static string GenerateCertificate(string subjectName, DateTime start, DateTime expire, string storeName)
        {
            // This first portion generates the certificate

            RsaKeyPairGenerator kpg = new RsaKeyPairGenerator();
            // The key pair is 2048-bit RSA seeded from the Windows CryptoAPI generator.
            kpg.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), 2048));
            AsymmetricCipherKeyPair akp = kpg.GenerateKeyPair();
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();

            X509Name x509Name = new X509Name(subjectName);

            // A random 120-bit prime serial keeps each generated certificate distinct; the same
            // serial and name also go into the authority key identifier.
            BigInteger serialNumber = BigInteger.ProbablePrime(120, new SecureRandom(new CryptoApiRandomGenerator()));

            gen.SetSerialNumber(serialNumber);
            gen.SetSubjectDN(x509Name);
            gen.SetIssuerDN(x509Name); // use our name as the issuer
            gen.SetNotAfter(expire);
            gen.SetNotBefore(start);
            gen.SetSignatureAlgorithm("sha1withRSA");
            gen.SetPublicKey(akp.Public);

            // Add a basic constraint to the certificate to indicate it is not a CA cert
            gen.AddExtension(X509Extensions.BasicConstraints.Id, false, new BasicConstraints(false));

            // The key purpose identifiers identify the valid uses for the private key.
            // See RFC 5280 section 4.2.1.12.            
            gen.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(new KeyPurposeID[] { KeyPurposeID.IdKPClientAuth, KeyPurposeID.IdKPServerAuth }));

            // Everything is self-signed.
            gen.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false,
                new Org.BouncyCastle.X509.Extension.AuthorityKeyIdentifierStructure(getCACert(x509Name, serialNumber, expire, start, akp)));

            // Generate the actual certificate
            X509Certificate cert = gen.Generate(akp.Private, SecureRandom.GetInstance("SHA1PRNG"));


            // Convert the certificate
            X509Certificate2 dotNetCert = generateDotNetCert(cert, akp);


            // Now add the new certificate to the store.                
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);

            // Adding fails if the store cannot be opened for writing; a certificate with the same
            // thumbprint already in the store is not duplicated.
            store.Open(OpenFlags.ReadWrite);
            store.Add(dotNetCert);
            store.Close();

            // The thumbprint is the SHA-1 hash of the encoded certificate and can be used to find
            // it in the store later.
            return dotNetCert.Thumbprint;
        }

        /// <summary>
        /// Generate a sample CA cert that is used for the certifact
        /// </summary>
        /// <param name="certName"></param>
        /// <param name="serial"></param>
        /// <param name="expire"></param>
        /// <param name="start"></param>
        /// <param name="kp"></param>
        /// <returns></returns>
        private static X509Certificate getCACert(X509Name certName, BigInteger serial, DateTime expire, DateTime start, AsymmetricCipherKeyPair kp)
        {
            // This v1 certificate is never returned to callers; it only supplies issuer name,
            // serial and public key for the authority key identifier, so it must use the same key
            // pair as the final certificate.
            X509V1CertificateGenerator gen = new X509V1CertificateGenerator();
            gen.SetSerialNumber(serial);
            gen.SetSubjectDN(certName);
            gen.SetIssuerDN(certName);
            gen.SetNotAfter(expire);
            gen.SetNotBefore(start);
            gen.SetSignatureAlgorithm("sha1withRSA");
            gen.SetPublicKey(kp.Public);

            // Generate the actual certificate
            X509Certificate cert = gen.Generate(kp.Private, SecureRandom.GetInstance("SHA1PRNG"));

            return cert;
        }

        private static string GetRandomString()
        {
            string path = Path.GetRandomFileName();
            path = path.Replace(".", "");
            return path;
        }

        // BouncyCastle generates an instance of X509Certificate, which then needs to be converted instance of X509Certificate2, which has an implementation compatile for use in .NET frameworks.
        private static X509Certificate2 generateDotNetCert(X509Certificate cert, AsymmetricCipherKeyPair kp)
        {
            // The PKCS#12 password only has to survive from Save to the load below;
            // Path.GetRandomFileName gives eleven random characters once the dot is removed.
            string pw = GetRandomString();

            // Convert the generated BouncyCastle cert to a .NET type.
            FileInfo certFile = new FileInfo(Path.GetTempFileName());

            try
            {
                // Save Certificate
                Pkcs12Store store = new Pkcs12Store();
                X509CertificateEntry certEntry = new X509CertificateEntry(cert);
                // The certificate and key entries share one alias so the key is saved with this
                // certificate as its chain and .NET pairs them on load.
                store.SetCertificateEntry(Environment.MachineName, certEntry);
                store.SetKeyEntry(Environment.MachineName, new AsymmetricKeyEntry(kp.Private), new X509CertificateEntry[] { certEntry });

                using (FileStream fs = certFile.Create())
                {
                    store.Save(fs, pw.ToCharArray(), new SecureRandom(new CryptoApiRandomGenerator()));
                }
                // Loading the PKCS#12 file with MachineKeySet and PersistKeySet keeps the private
                // key in the machine key store after the temp file is gone, so the certificate
                // added to the LocalMachine store still has its key; Exportable lets it be
                // exported again later.
                return new X509Certificate2(certFile.FullName, pw, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            finally
            {
                // The temp file holds the private key protected only by pw, so it is deleted
                // whether loading succeeds or throws.
                certFile.Delete();
            }
        }

    }


}
