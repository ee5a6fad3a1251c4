/*
 * Opens the named LocalMachine store on each call, either to look up one certificate by thumbprint
 * or to delete several.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Tests
{
    /// <summary>Finds and removes the certificates that the tests add to a LocalMachine store.</summary>
    internal static class LocalMachineStore
    {
        public static X509Certificate2 Find(string storeName, string thumbprint)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // validOnly is false so that self-signed test certificates are found. A thumbprint
                // with no match gives null.
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).OfType<X509Certificate2>().FirstOrDefault();
            }
            finally
            {
                store.Close();
            }
        }

        public static void Remove(string storeName, params string[] thumbprints)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // Matching ignores case, because callers may pass lower-case thumbprints while
            // Thumbprint is upper-case. The matches are copied to a list before any is removed.
            foreach (X509Certificate2 cert in store.Certificates.OfType<X509Certificate2>().Where(c => thumbprints.Contains(c.Thumbprint, System.StringComparer.OrdinalIgnoreCase)).ToList())
            {
                store.Remove(cert);
            }
            store.Close();
        }
    }
}
