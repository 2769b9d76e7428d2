namespace Quabelix.IO
{
    public interface INamedPipeMessageReaderFactory
    {
        /// <summary>
        /// Creates a new <see cref="INamedPipeMessageReader"/>.
        /// </summary>
        /// <param name="pipeName">Name of the pipe, can only contain ASCII-printable characters, without backslashes.</param>
        /// <param name="bufferSize">Size of the buffer in bytes, 4096 is used by default.</param>
        INamedPipeMessageReader Create(string pipeName, int bufferSize = NamedPipeMessageReader.DefaultBufferSize);
    }
}
