/*
 * Creates named pipe message readers by passing the pipe name and buffer size to
 * NamedPipeMessageReader.
 */
namespace Quabelix.IO
{
    public class NamedPipeMessageReaderFactory : INamedPipeMessageReaderFactory
    {
        public INamedPipeMessageReader Create(string pipeName, int bufferSize = NamedPipeMessageReader.DefaultBufferSize) =>
            new NamedPipeMessageReader(pipeName, bufferSize);
    }
}
