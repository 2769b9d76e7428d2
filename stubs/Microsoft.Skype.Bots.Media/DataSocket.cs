// Stand-in for the media SDK's data socket: the code creates none on its live path.
using System;

namespace Microsoft.Skype.Bots.Media
{
    public interface IDataSocket : IDisposable
    {
    }

    public sealed class DataSocket : MediaSocket, IDataSocket
    {
        public DataSocket(DataSocketSettings settings)
            : base(StreamDirection.Sendrecv, (settings ?? throw new ArgumentNullException(nameof(settings))).CallId)
        {
        }

        private protected override void OnActive()
        {
        }
    }
}
