namespace Quabelix.Gateway.Media.Pmx
{
    /// <summary>
    /// One side of a media call, as the media service creates it for a protocol.
    /// </summary>
    public interface IMediaCallLeg
    {
    }
}
