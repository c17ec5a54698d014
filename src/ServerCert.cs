using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Server
{
    public class ServerCert
    {
        #region  Fields
        private static X509Certificate2 serverCertObject; // null | X509 certificate object
        #endregion

        /// <summary>
        /// Returns the loaded server certificate object.
        /// </summary>
        public static X509Certificate2 ServerCertObject { get => serverCertObject; }

        #region  Methods
        public static void Init(string certPath, string certPassword)
        {
            // Later calls keep the first loaded certificate.
            if (serverCertObject == null)
            {
                if (File.Exists(certPath))
                    { serverCertObject = CreateCertObject(certPath, certPassword); return; }
                DirectoryInfo directory = new DirectoryInfo(Directory.GetCurrentDirectory());
                string path = null;
                // Otherwise the path is tried under each parent directory up to the root; if none
                // has it, the certificate stays null.
                for (; directory != null; directory = directory.Parent)
                {
                    path = Path.Combine(directory.FullName, certPath);
                    if (File.Exists(path))
                        { serverCertObject = CreateCertObject(path, certPassword); return; }
                }
            }
        }
        /// <summary>
        /// Creates a new X509Certificate2 object, initialized with a PFX encoded certificate including private key material.
        /// The certificate is loaded as exportable, exported as PFX and loaded again from these bytes.
        /// </summary>
        /// <param name="certPath"></param>
        /// <param name="certPassword"></param>
        /// <returns></returns>
        private static X509Certificate2 CreateCertObject(string certPath, string certPassword)
        {
            X509Certificate2 loadedCert = new X509Certificate2(certPath, certPassword, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
            // Re-importing from exported PFX bytes yields a certificate whose key does not depend
            // on the ephemeral key set of the first load.
            byte[] pfxBytes = loadedCert.Export(X509ContentType.Pfx);
            return new X509Certificate2(pfxBytes);
        }
        #endregion
    }
}
