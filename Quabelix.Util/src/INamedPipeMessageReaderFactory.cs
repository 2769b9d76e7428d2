namespace Quabelix.Util
{

    public interface INamedPipeMessageReaderFactory
    {

        /// <summary>
        /// Creates, or gets if an identical reader already exists, and starts a named pipe message reader.
        /// </summary>
        /// <param name="pipeName">The name of the pipe to read from.</param>
        /// <param name="bufferSize">The size in bytes of the incoming message buffer.</param>
        /// <returns>A pipe reader.</returns>
        INamedPipeMessageReader Create(string pipeName, int bufferSize = NamedPipeMessageReader.DefaultBufferSize);

        /// <summary>
        /// Hands back a reader obtained from Create.
        /// </summary>
        void Release(INamedPipeMessageReader pipeReader);

    }

}
