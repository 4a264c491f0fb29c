/*
 * A byte array with start and end indexes marking a range inside it.
 */
namespace Downloader.Sockets
{
    internal struct BufferChunk
    {
        public byte[] buffer;
        public int start;
        public int end;
    }
}
