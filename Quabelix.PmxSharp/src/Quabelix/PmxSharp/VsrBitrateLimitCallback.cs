namespace Quabelix.PmxSharp
{
    /// <summary>
    /// Callback type for sending conferencing bitrate limit.
    /// </summary>
    /// <param name="bitrate">The new bitrate limit.</param>
    public delegate void VsrBitrateLimitCallback(uint bitrate);
}
