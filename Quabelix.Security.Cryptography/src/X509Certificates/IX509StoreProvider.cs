using System.Security.Cryptography.X509Certificates;

namespace Quabelix.Security.Cryptography.X509Certificates
{
    /// <summary>
    /// A provider that opens an <see cref="X509Store"/>
    /// </summary>
    public interface IX509StoreProvider
    {
        /// <summary>
        /// Opens an instance of <see cref="X509Store"/>
        /// </summary>
        /// <param name="storeLocation">The location of the certificate store.</param>
        /// <param name="storeName">The name of the certificate store.</param>
        /// <param name="openFlags">The flags used to open the certificate store.</param>
        /// <returns>An opened <see cref="X509Store"/>.</returns>
        X509Store OpenStore(StoreLocation storeLocation, StoreName storeName, OpenFlags openFlags);
    }
}
