namespace Quabelix.Security.Cryptography.X509Certificates
{
    /// <summary>
    /// An abstract factory used to have consinstent intstantiation of a <see cref="IX509ChainEngine"/> across platforms.
    /// <para>Supported Platforms: Windows.</para>
    /// </summary>
    public interface IX509ChainEngineFactory
    {
        /// <summary>
        /// Create a <see cref="IX509ChainEngine"/>
        /// </summary>
        /// <returns>A <see cref="IX509ChainEngine"/></returns>
        IX509ChainEngine CreateCertificateChainEngine();
        /// <summary>
        /// Create a <see cref="IX509ChainEngine"/>
        /// </summary>
        /// <param name="useMachineContext">Set to <see langword="true"/> to create a <see cref="IX509ChainEngine"/> that uses the computers certificate store.</param>
        /// <returns>A <see cref="IX509ChainEngine"/></returns>
        IX509ChainEngine CreateCertificateChainEngine(bool useMachineContext);
    }
}
