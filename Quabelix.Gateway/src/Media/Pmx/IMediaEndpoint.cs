namespace Quabelix.Gateway.Media.Pmx
{
    /// <summary>
    /// The media end of a call leg, which the leg configures through the endpoint interface of its
    /// protocol (IRtpMediaEndpoint, IAppMediaEndpoint).
    /// </summary>
    public interface IMediaEndpoint
    {
    }
}
